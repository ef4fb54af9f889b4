namespace DualSenseHaptics.Core;

/// <summary>
/// User-facing settings for the plugin. Persisted by the Unity layer; the core only reads them.
/// </summary>
public sealed class HapticsSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Global intensity multiplier in [0,1].</summary>
    public float Intensity { get; set; } = 1f;

    /// <summary>
    /// Indexed by the HapticCategory value; a category beyond 14 would throw
    /// IndexOutOfRangeException.
    /// </summary>
    private readonly bool[] _categories = new bool[HapticEventMap.CategoryCount];

    public HapticsSettings()
    {
        for (var i = 0; i < _categories.Length; i++)
        {
            _categories[i] = true;
        }

        // Walkie feedback starts off and must be turned on explicitly.
        _categories[(int)HapticCategory.Walkie] = false;
    }

    public bool IsEnabled(HapticCategory c) => _categories[(int)c];

    public void SetCategory(HapticCategory c, bool on) => _categories[(int)c] = on;

    /// <summary>
    /// Defaults to the enum's zero value.
    /// </summary>
    public RumbleFlagMode RumbleMode { get; set; }

    /// <summary>Master switch for the adaptive-trigger effects.</summary>
    public bool TriggersEnabled { get; set; } = true;

    public bool MeleeTrigger { get; set; } = true;

    public bool JetpackTrigger { get; set; } = true;

    /// <summary>Strength multiplier for the adaptive-trigger effect patterns, in [0,1].</summary>
    public float TriggerStrength { get; set; } = 1f;

    /// <summary>Which trigger the held item's effect is assigned to.</summary>
    public TriggerSide UseItemSide { get; set; }

    public LightbarMode Lightbar { get; set; } = LightbarMode.Health;

    /// <summary>The bar's color in <see cref="LightbarMode.Static"/> and outside a game.</summary>
    public Rgb StaticColor { get; set; } = new(0x00, 0x50, 0xFF);

    /// <summary>Output multiplier applied to every lightbar color, in [0,1].</summary>
    public float LightbarBrightness { get; set; } = 1f;

    /// <summary>Red pulsing when health is critical.</summary>
    public bool CriticalPulse { get; set; } = true;

    /// <summary>Blue→red by jetpack fuel while holding the jetpack.</summary>
    public bool JetpackBatteryLight { get; set; } = true;

    /// <summary>
    /// The GhostGirl heartbeat model.
    /// </summary>
    public bool GhostGirlHeartbeat { get; set; } = true;

    // --- Immersion ------------------------------------------------------------------------------

    /// <summary>Fear-spike jolt: a one-shot pulse when the fear stat climbs past the threshold.
    /// Suppresses that pulse only.</summary>
    public bool FearJolt { get; set; } = true;

    /// <summary>Static rumble while a walkie is receiving.</summary>
    public bool WalkieStatic { get; set; } = true;

    /// <summary>Static multiplier, in [0,1].</summary>
    public float WalkieStaticStrength { get; set; } = 0.5f;

    /// <summary>Scale the static by the received voice level.</summary>
    public bool StaticFollowsVoice { get; set; }

    /// <summary>Light the built-in mic LED on transmit.</summary>
    public bool MicLedOnTransmit { get; set; } = true;

    /// <summary>
    /// Light the middle player LED (5-bit LED mask <c>0b00100</c>) when the game requests it, and
    /// keep it off otherwise. See <see cref="DsState.ControlPlayerLeds"/>.
    /// </summary>
    public bool GyroLedIndicator { get; set; } = true;
}
