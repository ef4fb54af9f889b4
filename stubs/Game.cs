// Stand-in for the game's own types that the plugin names: the fields it reads and the methods its
// patches observe, each doing the plain state change the patch looks at. Not the game: no
// networking, no physics, no audio. Patched methods are kept out of line so Harmony's patches run.
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CauseOfDeath
{
    Unknown,
    Gravity,
}

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong,
    Constant,
}

public enum CarGearShift
{
    Park = 1,
    Reverse = 2,
    Drive = 3,
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class Battery
{
    public float charge = 1f;
}

public class GrabbableObject : MonoBehaviour
{
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public Battery insertedBattery;
}

public class JetpackItem : GrabbableObject
{
    private bool jetpackActivated;
    private float jetpackPower;
    private bool jetpackBroken;

    /// <summary>
    /// Only sets a flag here, refused after Break, and the power from SetPower is never read; in
    /// the game, activating the jetpack starts its thrust.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateJetpack()
    {
        if (!jetpackBroken) jetpackActivated = true;
    }

    /// <summary>Stand-in member: the holder lets go of the controls.</summary>
    public void DeactivateJetpack() => jetpackActivated = false;

    /// <summary>
    /// Empty here, so frames do nothing to the pack; in the game, Update is where an active jetpack
    /// lifts its holder.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    /// <summary>Stand-in member: the thrust the pack builds while activated.</summary>
    public void SetPower(float power) => jetpackPower = power;

    /// <summary>Stand-in member: the pack breaks down and stops.</summary>
    public void Break()
    {
        jetpackBroken = true;
        jetpackActivated = false;
    }
}

public class Shovel : GrabbableObject
{
    private PlayerControllerB previousPlayerHeldBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingShovel(bool cancel = false)
    {
        previousPlayerHeldBy = playerHeldBy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
    }
}

public class KnifeItem : GrabbableObject
{
    public PlayerControllerB previousPlayerHeldBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
        previousPlayerHeldBy = playerHeldBy;
    }
}

public class ShotgunItem : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun()
    {
    }
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();

    public bool clientIsHoldingAndSpeakingIntoThis;

    private void Awake() => allWalkieTalkies.Add(this);

    private void OnDestroy() => allWalkieTalkies.Remove(this);
}

public class EnemyAI : MonoBehaviour
{
    public bool isEnemyDead;
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
    public AudioSource heartbeatMusic;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public float heartbeatTimer;
    public AudioSource heartbeatSFX;
    public float earsRingingTimer;

    private void Awake() => Instance = this;

    /// <summary>The ringing ears wear off with time.</summary>
    private void Update() => earsRingingTimer = Math.Max(0f, earsRingingTimer - Time.unscaledDeltaTime);

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public float fearLevel;
    public bool inShipPhase = true;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void openingDoorsSequence()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void playersFiredGameOver()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;

    private void Awake()
    {
        Instance = this;
        tipsPanelHeader = gameObject.AddComponent<TextMeshProUGUI>();
        tipsPanelBody = gameObject.AddComponent<TextMeshProUGUI>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Empty here, as is StopShakingCamera below; in the game these drive the camera shake, so in
    /// this stub only the patches on them act.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeCamera(ScreenShakeType shakeType)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopShakingCamera()
    {
    }

    /// <summary>
    /// Prints the tip and sets the two texts. isWarning, useSave and prefsKey are ignored, while
    /// the game uses them for the warning look and to show a saved tip only once.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        Console.WriteLine("tip " + headerText + " | " + bodyText);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public class Settings
    {
        public int lookSensitivity = 10;
        public bool invertYAxis;
    }

    public static IngamePlayerSettings Instance { get; private set; }

    public Settings settings = new Settings();
    public PlayerInput playerInput;

    private void Awake() => Instance = this;
}

public class VehicleController : MonoBehaviour
{
    public bool localPlayerInControl;
    public bool localPlayerInPassengerSeat;
    public bool ignitionStarted;
    public bool carDestroyed;
    public bool drivePedalPressed;
    public bool brakePedalPressed;
    public CarGearShift gear = CarGearShift.Park;
    public float EngineRPM;
    public float engineIntensityPercentage = 350f;
    public Vector3 averageVelocity;
    public int carHP = 30;
    public int baseCarHP = 30;
    private int turboBoosts = 5;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIgnition(bool started)
    {
        ignitionStarted = started;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShiftToGear(CarGearShift setGear)
    {
        gear = setGear;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseTurboBoostLocalClient()
    {
        if (turboBoosts > 0) turboBoosts--;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCar()
    {
        carDestroyed = true;
        carHP = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeControlOfVehicle()
    {
        localPlayerInControl = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoseControlOfVehicle()
    {
        localPlayerInControl = false;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public int health = 100;
        public bool isPlayerDead;
        public bool criticallyInjured;
        public float fallValue;
        public bool isInHangarShipRoom = true;
        public bool isInElevator;
        public float insanityLevel;
        public float maxInsanityLevel = 50f;
        public bool isInsideFactory;
        public bool speakingToWalkieTalkie;
        public bool holdingWalkieTalkie;
        public GrabbableObject currentlyHeldObjectServer;
        public bool IsInspectingItem;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public QuickMenuManager quickMenuManager;
        public InputAction playerLookAction = new InputAction("Look", InputActionType.Value);

        /// <summary>Stand-in member: the look vector PlayerLookInput last turned the camera by.</summary>
        public Vector2 LastLook;

        /// <summary>
        /// The game's signature is longer and also takes sound, RPC, animation and force arguments.
        /// Here the cause and fallDamage are ignored and only health changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, bool fallDamage = false)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            if (health == 0) KillPlayer();
        }

        /// <summary>
        /// Takes no arguments here; the game's KillPlayer takes the body velocity and the cause of
        /// death and spawns a body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer()
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerHitGroundEffects()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
        }

        /// <summary>The owner's frame: the look input is read only for the local player.</summary>
        private void Update()
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController == this && !isPlayerDead)
                PlayerLookInput();
        }

        /// <summary>
        /// Records and prints the vector; the game's method turns the player's view by it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerLookInput()
        {
            Vector2 lookVector = playerLookAction.ReadValue<Vector2>();
            if (lookVector.x == 0f && lookVector.y == 0f) return;
            LastLook = lookVector;
            Console.WriteLine("look " + lookVector.x.ToString("0.###", CultureInfo.InvariantCulture) + " "
                              + lookVector.y.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }
}
