namespace DualSenseHaptics.Core;

/// <summary>
/// One frame's snapshot of the game state the engine reads. Filled in by the Unity layer.
/// </summary>
public sealed class GameInputs
{
    public bool InGame;

    public bool Dead;

    public bool MenuOpen;

    public bool CriticallyInjured;

    public HeldItemKind HeldItem;

    public JetpackInputs Jetpack;

    public CruiserInputs Cruiser;

    /// <summary>
    /// These fields are plain values the Unity layer must fill every frame; stale values carry into
    /// the next Tick.
    /// </summary>
    public float HeartbeatTimer;

    public bool HeartbeatPlaying;

    public float HeartbeatVolume;

    public float FearLevel;

    public float Insanity01;

    public bool InsideFactory;

    public bool ShipPhase;

    /// <summary>A walkie is receiving.</summary>
    public bool WalkieRx;

    /// <summary>The local player is transmitting on a walkie.</summary>
    public bool WalkieTx;

    public float EarsRingingTimer;

    public float HauntVolume;

    public GyroLedRequest GyroLed;

    /// <summary>Whether the game window has focus.</summary>
    public bool Focused = true;

    /// <summary>Player health, 0–100.</summary>
    public int Health = 100;

    /// <summary>Received voice level; -1 when unknown.</summary>
    public float RxAmplitude = -1f;
}
