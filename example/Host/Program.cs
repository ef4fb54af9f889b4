// The example host: plays the mod loader's, the engine's and the game's part through the
// stand-ins in stubs/, one command a line from standard input (see the README).
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using DualSenseHaptics;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.XInput;
using UnityEngine.SceneManagement;

// Commands run one per line until standard input ends or Run returns false, which only quit does;
// the Host keeps all state between lines.
var host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    // A blank line or one holding only a # comment gives no words and is skipped, so Run always
    // gets at least the command name.
    var words = Host.Words(line);
    if (words.Length == 0) continue;
    // Only the exception types listed below are caught. For those, the command is reported and the
    // next line is read; any other exception ends the program.
    try
    {
        if (!host.Run(words)) break;
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException
                              || e is IndexOutOfRangeException || e is KeyNotFoundException)
    {
        // The words are joined back with single spaces, so the quotes around a quoted word don't
        // appear in the message.
        Console.WriteLine("error: " + string.Join(' ', words) + ": " + e.Message);
    }
}

/// <summary>
/// Keeps the objects that earlier commands built, so later commands act on them. A null field means
/// that part doesn't exist yet, and the accessors below turn that into an InvalidOperationException
/// for the loop to report.
/// </summary>
internal sealed class Host
{
    /// <summary>
    /// Case-insensitive, so "bind movement ..." reaches the Movement map the constructor adds.
    /// </summary>
    private readonly Dictionary<string, InputActionMap> _maps = new(StringComparer.OrdinalIgnoreCase);
    private Plugin _plugin;
    private StartOfRound _round;
    private PlayerControllerB _player;
    private VehicleController _car;
    private PlayerControllerB _otherPlayer;
    private WalkieTalkie _otherWalkie;
    private DressGirlAI _girl;

    /// <summary>
    /// Runs before any command, so two things exist from the first line: the settings' PlayerInput
    /// with its enabled Movement map, and the GameNetworkManager that Leave disconnects.
    /// </summary>
    public Host()
    {
        // The game's own actions, as they are before the player rebinds anything.
        var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        var movement = new InputActionMap("Movement");
        movement.AddAction("ActivateItem", InputActionType.Button, "<Gamepad>/rightTrigger");
        movement.Enable();
        _maps[movement.name] = movement;
        settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
        settings.playerInput.actions = new InputActionAsset();
        settings.playerInput.actions.AddActionMap(movement);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
    }

    /// <summary>A command line's words: "quoted text" is one word, # outside a quoted word starts a comment.</summary>
    public static string[] Words(string line)
    {
        // The regex tries a quoted word first, then a lone #, then a run of characters other than
        // whitespace and #; TakeWhile stops at the first #. Example: press "<Gamepad>/buttonSouth"
        // # note gives press and <Gamepad>/buttonSouth. a#b gives only a, "" gives one empty word,
        // and an unclosed "abc stays "abc with its quote.
        return Regex.Matches(line, "\"([^\"]*)\"|#|[^\\s#]+").TakeWhile(m => m.Value != "#")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
    }

    /// <summary>
    /// Dispatches on the exact, case-sensitive command name. Arguments are read by position through
    /// Arg, Num and On, which throw ArgumentException or FormatException for the loop to report.
    /// </summary>
    public bool Run(string[] w)
    {
        switch (w[0])
        {
            // The GUID maps to an empty PluginInfo; naming the same GUID again only replaces that
            // entry.
            case "plugin": Chainloader.PluginInfos[Arg(w, 1)] = new BepInEx.PluginInfo(); break;
            // Each start adds another Plugin on a new GameObject, and _plugin then points at the
            // newest. Its base constructor reads the GUID's config file if present, or writes a
            // new one.
            case "start": _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>(); break;
            case "pad":
                InputSystem.AddDevice(Arg(w, 1) switch
                {
                    "usb" => new DualSenseGamepadHID(false),
                    "bt" => new DualSenseGamepadHID(true),
                    "xbox" => new XInputController(),
                    _ => throw new ArgumentException("pad usb|bt|xbox"),
                });
                break;
            // Removes whichever gamepad is current, which may be the xbox pad as well as a
            // DualSense.
            case "unplug": InputSystem.RemoveDevice(Gamepad.current ?? throw new InvalidOperationException("no current pad")); break;
            // Acts on every DualSense plugged in; with none, nothing happens and no error is
            // raised.
            case "reject": foreach (var d in DualSenses()) d.RejectOutputReports = On(w, 1); break;
            case "bind": Bind(Arg(w, 1), Arg(w, 2), Arg(w, 3)); break;
            case "press": InputSystem.Press(Arg(w, 1)); break;
            case "release": InputSystem.Release(Arg(w, 1)); break;
            case "gyro":
                foreach (var d in DualSenses())
                {
                    // The numbers are parsed inside the loop, so with no DualSense plugged in a
                    // malformed number goes unnoticed.
                    d.YawDegreesPerSecond = Num(w, 1);
                    d.PitchDegreesPerSecond = Num(w, 2);
                }
                break;
            case "frames":
                // n is the number truncated toward zero, so frames 2.9 runs 2 frames and 0 or a
                // negative count runs none. Each frame gets 1/60 s, so frames 90 covers 1.5 s.
                for (int i = 0, n = (int)Num(w, 1); i < n; i++) EngineLoop.Frame(1f / 60f);
                break;
            case "join": Join(); break;
            case "leave": Leave(); break;
            case "focus": Application.SetFocus(On(w, 1)); break;
            // Needs a round, since the QuickMenuManager is added to the player that Join builds.
            case "menu": Player().quickMenuManager.isMenuOpen = On(w, 1); break;
            // Application.Quit runs first; returning false then ends the read loop, so later input
            // lines are never read.
            case "quit": Application.Quit(); return false;
            case "hurt":
                // hurt 20 fall sends 20 damage with CauseOfDeath.Gravity and fallDamage true. Any
                // other third word, or none, sends Unknown and false. The amount is truncated, so
                // hurt 7.9 deals 7.
                bool fall = w.Length > 2 && w[2] == "fall";
                Player().DamagePlayer((int)Num(w, 1), fall ? CauseOfDeath.Gravity : CauseOfDeath.Unknown, fall);
                break;
            case "kill": Player().KillPlayer(); break;
            case "critical": Player().MakeCriticallyInjured(true); break;
            case "land":
                // fallValue is set before PlayerHitGroundEffects, so the call and its patches see
                // the new value.
                Player().fallValue = Num(w, 1);
                Player().PlayerHitGroundEffects();
                break;
            case "step": Player().PlayFootstepLocal(); break;
            case "shake": Shake(Arg(w, 1)); break;
            case "ship":
                switch (Arg(w, 1))
                {
                    case "leave": Round().ShipLeave(); break;
                    case "doors": Round().openingDoorsSequence(); break;
                    case "fired": Round().playersFiredGameOver(); break;
                    default: throw new ArgumentException("ship leave|doors|fired");
                }
                break;
            case "hold": Hold(Arg(w, 1)); break;
            case "swing": Held<Shovel>().SwingShovel(); break;
            case "hit": Held<Shovel>().HitShovel(); break;
            case "stab": Held<KnifeItem>().HitKnife(); break;
            case "shoot": Held<ShotgunItem>().ShootGun(); break;
            case "jetpack": Jetpack(w); break;
            // Works with any held item type. Hold gives every item a fresh Battery, so an item
            // held through Hold always has one.
            case "battery": Held<GrabbableObject>().insertedBattery.charge = Num(w, 1); break;
            case "car": Car(w); break;
            case "fear": Round().fearLevel = Num(w, 1); break;
            case "heartbeat":
                SoundManager.Instance.heartbeatTimer = Num(w, 1);
                // The second number is a flag: 0 marks the heartbeat sound as not playing, any
                // other value as playing.
                SoundManager.Instance.heartbeatSFX.isPlaying = Num(w, 2) != 0f;
                SoundManager.Instance.heartbeatSFX.volume = Num(w, 3);
                break;
            case "insanity": Player().insanityLevel = Num(w, 1); break;
            case "inside": Player().isInsideFactory = On(w, 1); break;
            case "walkie": Walkie(Arg(w, 1), On(w, 2)); break;
            // Checks for a round itself. SoundManager.Instance is set by the SoundManager that
            // Join adds and cleared when Leave destroys it.
            case "ears": (SoundManager.Instance ?? throw new InvalidOperationException("not in a round")).earsRingingTimer = Num(w, 1); break;
            case "girl": Girl(Arg(w, 1)); break;
            // set <section> <key> <text> looks up an entry the plugin bound, matching case
            // exactly. An unbound pair throws KeyNotFoundException, and unreadable text keeps the
            // old value with a warning. A real change is clamped, saved and raises SettingChanged.
            case "set":
                (_plugin ?? throw new InvalidOperationException("not started")).Config[Arg(w, 1), Arg(w, 2)]
                    .SetSerializedValue(Arg(w, 3));
                break;
            default: throw new ArgumentException("unknown command");
        }
        return true;
    }

    /// <summary>
    /// Index 0 is the command name, so argument 1 is the first word after it.
    /// </summary>
    private static string Arg(string[] w, int i) =>
        i < w.Length ? w[i] : throw new ArgumentException("missing argument " + i);

    /// <summary>
    /// Parsed with the invariant culture, so 0.5 reads the same under any system locale.
    /// </summary>
    private static float Num(string[] w, int i) => float.Parse(Arg(w, i), CultureInfo.InvariantCulture);

    /// <summary>
    /// Only lowercase on and off are accepted; ON throws.
    /// </summary>
    private static bool On(string[] w, int i) => Arg(w, i) switch
    {
        "on" => true,
        "off" => false,
        _ => throw new ArgumentException("on|off"),
    };

    private static IEnumerable<DualSenseGamepadHID> DualSenses() => InputSystem.devices.OfType<DualSenseGamepadHID>();

    private StartOfRound Round() => _round ?? throw new InvalidOperationException("not in a round");

    private PlayerControllerB Player() => _player ?? throw new InvalidOperationException("not in a round");

    /// <summary>
    /// Fails both when nothing is held and when the held item isn't a T, so swing while holding a
    /// knife reports "not holding a Shovel".
    /// </summary>
    private T Held<T>() where T : GrabbableObject =>
        Player().currentlyHeldObjectServer as T ?? throw new InvalidOperationException("not holding a " + typeof(T).Name);

    /// <summary>
    /// A map name not seen before gets a new map, kept only in _maps and not added to the settings'
    /// PlayerInput asset. A new action is added as a button and enabled; an existing action instead
    /// gets a binding override to the new path.
    /// </summary>
    private void Bind(string map, string action, string path)
    {
        if (!_maps.TryGetValue(map, out var m)) _maps[map] = m = new InputActionMap(map);
        var a = m.FindAction(action);
        if (a == null) m.AddAction(action, InputActionType.Button, path).Enable();
        else a.ApplyBindingOverride(path);
    }

    /// <summary>
    /// Rejects a second join until leave. The scene loads first; then one Systems object carries
    /// StartOfRound, HUDManager, RoundManager and SoundManager. The player is set as
    /// localPlayerController, which PlayerControllerB.Update checks before reading look input.
    /// </summary>
    private void Join()
    {
        if (_round != null) throw new InvalidOperationException("already in a round");
        SceneManager.LoadScene("SampleSceneRelay");
        var go = new GameObject("Systems");
        _round = go.AddComponent<StartOfRound>();
        go.AddComponent<HUDManager>();
        go.AddComponent<RoundManager>();
        var sound = go.AddComponent<SoundManager>();
        // The heartbeat command writes to this AudioSource, so it has to exist as soon as the
        // round does.
        sound.heartbeatSFX = go.AddComponent<AudioSource>();
        _player = new GameObject("Player").AddComponent<PlayerControllerB>();
        _player.quickMenuManager = _player.gameObject.AddComponent<QuickMenuManager>();
        _round.localPlayerController = _player;
        _round.inShipPhase = false;
    }

    private void Leave()
    {
        // Called only for its not-in-round check.
        Round();
        // Disconnect runs while the round objects still exist, before any of them is destroyed.
        GameNetworkManager.Instance.Disconnect();
        // Parts never built give null through the ?. operators and are skipped by the if. The held
        // item is destroyed too, since it sits on its own GameObject.
        foreach (var o in new UnityEngine.Object[] { _round.gameObject, _player.gameObject, _car?.gameObject,
                     _otherPlayer?.gameObject, _otherWalkie?.gameObject, _girl?.gameObject,
                     _player.currentlyHeldObjectServer?.gameObject })
            if (o != null) UnityEngine.Object.Destroy(o);
        // Clearing every field lets the next join start fresh; the car, the other player and the
        // girl are built again on first use.
        _round = null;
        _player = _otherPlayer = null;
        _car = null;
        _otherWalkie = null;
        _girl = null;
        SceneManager.LoadScene("MainMenu");
    }

    private void Shake(string kind)
    {
        var hud = HUDManager.Instance ?? throw new InvalidOperationException("not in a round");
        // stop is handled before the mapping, which knows only the five shake kinds.
        if (kind == "stop")
        {
            hud.StopShakingCamera();
            return;
        }
        hud.ShakeCamera(kind switch
        {
            "small" => ScreenShakeType.Small,
            "big" => ScreenShakeType.Big,
            "long" => ScreenShakeType.Long,
            "verystrong" => ScreenShakeType.VeryStrong,
            "constant" => ScreenShakeType.Constant,
            _ => throw new ArgumentException("shake small|big|long|verystrong|constant|stop"),
        });
    }

    /// <summary>
    /// The new item is built before the old held one is destroyed, and holdingWalkieTalkie follows
    /// the new item's type. hold none leaves the hands empty. Every new item gets a Battery
    /// starting at charge 1.
    /// </summary>
    private void Hold(string kind)
    {
        var p = Player();
        var go = new GameObject(kind);
        GrabbableObject item = kind switch
        {
            "shovel" => go.AddComponent<Shovel>(),
            "knife" => go.AddComponent<KnifeItem>(),
            "shotgun" => go.AddComponent<ShotgunItem>(),
            "jetpack" => go.AddComponent<JetpackItem>(),
            "walkie" => go.AddComponent<WalkieTalkie>(),
            "other" => go.AddComponent<GrabbableObject>(),
            "none" => null,
            _ => throw new ArgumentException("hold shovel|knife|shotgun|jetpack|walkie|other|none"),
        };
        if (p.currentlyHeldObjectServer != null) UnityEngine.Object.Destroy(p.currentlyHeldObjectServer.gameObject);
        p.currentlyHeldObjectServer = item;
        p.holdingWalkieTalkie = item is WalkieTalkie;
        if (item == null) return;
        item.playerHeldBy = p;
        item.isHeld = true;
        item.insertedBattery = new Battery();
    }

    private void Jetpack(string[] w)
    {
        // Needs a held jetpack. jetpack on 5 sets power 5 before activating, so the activation
        // sees it. After jetpack broken, ActivateJetpack no longer turns the pack on.
        var pack = Held<JetpackItem>();
        switch (Arg(w, 1))
        {
            case "on":
                pack.SetPower(Num(w, 2));
                pack.ActivateJetpack();
                break;
            case "off": pack.DeactivateJetpack(); break;
            case "broken": pack.Break(); break;
            default: throw new ArgumentException("jetpack on <power>|off|broken");
        }
    }

    private void Car(string[] w)
    {
        // Called only for its not-in-round check. The car is built on the first car command and
        // kept until leave.
        Player();
        var car = _car ??= new GameObject("Cruiser").AddComponent<VehicleController>();
        switch (Arg(w, 1))
        {
            case "take": car.TakeControlOfVehicle(); break;
            case "passenger": car.localPlayerInPassengerSeat = true; break;
            case "leave":
                // LoseControlOfVehicle is called only when the player was driving; the passenger
                // flag is cleared either way.
                if (car.localPlayerInControl) car.LoseControlOfVehicle();
                car.localPlayerInPassengerSeat = false;
                break;
            case "ignition": car.SetIgnition(On(w, 2)); break;
            case "gear":
                // Gear letters must be exact uppercase, so car gear d throws.
                car.ShiftToGear(Arg(w, 2) switch
                {
                    "P" => CarGearShift.Park,
                    "R" => CarGearShift.Reverse,
                    "D" => CarGearShift.Drive,
                    _ => throw new ArgumentException("car gear P|R|D"),
                });
                break;
            case "gas": car.drivePedalPressed = On(w, 2); break;
            case "brake": car.brakePedalPressed = On(w, 2); break;
            case "rpm": car.EngineRPM = Num(w, 2); break;
            // Only the x component is set, so speed -3 gives a velocity of length 3.
            case "speed": car.averageVelocity = new Vector3(Num(w, 2), 0f, 0f); break;
            // Truncated toward zero: hp 12.7 sets 12.
            case "hp": car.carHP = (int)Num(w, 2); break;
            case "turbo": car.UseTurboBoostLocalClient(); break;
            case "destroy": car.DestroyCar(); break;
            default: throw new ArgumentException("unknown car command");
        }
    }

    private void Walkie(string which, bool on)
    {
        var p = Player();
        // tx is the local player speaking; the player's own walkie gets the flag only when the
        // held item is a WalkieTalkie.
        if (which == "tx")
        {
            p.speakingToWalkieTalkie = on;
            if (p.currentlyHeldObjectServer is WalkieTalkie own) own.clientIsHoldingAndSpeakingIntoThis = on;
            return;
        }
        if (which != "rx") throw new ArgumentException("walkie rx|tx on|off");
        // rx needs another player holding a walkie. That pair is built once, kept until leave, and
        // both of its speaking flags follow the command.
        if (_otherWalkie == null)
        {
            _otherPlayer = new GameObject("Other player").AddComponent<PlayerControllerB>();
            _otherWalkie = new GameObject("walkie").AddComponent<WalkieTalkie>();
            _otherWalkie.playerHeldBy = _otherPlayer;
            _otherWalkie.isHeld = true;
            _otherPlayer.currentlyHeldObjectServer = _otherWalkie;
            _otherPlayer.holdingWalkieTalkie = true;
        }
        _otherPlayer.speakingToWalkieTalkie = on;
        _otherWalkie.clientIsHoldingAndSpeakingIntoThis = on;
    }

    private void Girl(string volume)
    {
        var p = Player();
        // The girl is built, and added to RoundManager.SpawnedEnemies, only once, so repeated girl
        // commands don't list her twice. The Player() call above guarantees that Join has created
        // RoundManager.
        if (_girl == null)
        {
            _girl = new GameObject("DressGirl").AddComponent<DressGirlAI>();
            _girl.heartbeatMusic = _girl.gameObject.AddComponent<AudioSource>();
            RoundManager.Instance.SpawnedEnemies.Add(_girl);
        }
        // off ends the haunt but keeps the girl. Any other word must be a number: girl 0.4 sets
        // the heartbeat volume to 0.4 and makes her haunt the local player.
        if (volume == "off")
        {
            _girl.hauntingPlayer = null;
            return;
        }
        _girl.heartbeatMusic.volume = float.Parse(volume, CultureInfo.InvariantCulture);
        _girl.hauntingPlayer = p;
    }
}
