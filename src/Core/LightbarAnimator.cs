namespace DualSenseHaptics.Core;

/// <summary>
/// Computes the next lightbar color from <see cref="GameInputs"/>.
/// </summary>
/// <remarks>
/// <para>
/// The color is recomputed every redraw so the controller reflects the current health after damage.
/// </para>
/// <para>
/// Priority: not in a game → the static color. Dead → a <see cref="DeathFadeSeconds"/> fade from
/// the last alive color to black. Otherwise the static color in static mode, else jetpack battery,
/// cruiser health, the critical-health pulse, and finally the health bar.
/// </para>
/// </remarks>
public sealed class LightbarAnimator
{
    /// <summary>Health 100%: green.</summary>
    public static readonly Rgb HealthFull = new(0x00, 0xC8, 0x28);

    /// <summary>Health 50%: amber.</summary>
    public static readonly Rgb HealthMid = new(0xFF, 0xAA, 0x00);

    /// <summary>Health 20%: softened so the ramp does not jump straight to a stark RGB(255,0,0)
    /// at the critical threshold.</summary>
    public static readonly Rgb HealthLow = new(0xFF, 0x28, 0x00);

    /// <summary>Critical-health bar color.</summary>
    public static readonly Rgb CriticalRed = new(0xFF, 0x00, 0x00);

    /// <summary>Jetpack battery bar: cyan-blue at a full tank.</summary>
    public static readonly Rgb BatteryFull = new(0x00, 0xB4, 0xFF);

    /// <summary>Jetpack battery bar: red at an empty tank.</summary>
    public static readonly Rgb BatteryEmpty = new(0xFF, 0x00, 0x28);

    /// <summary>Length of the death fade.</summary>
    public const float DeathFadeSeconds = 2f;

    /// <summary>The critical-health pulse period is this rate, in breaths a second.</summary>
    public const float PulseHz = 1.2f;

    private float _deathTime = -1f;
    private Rgb _deathStart;
    private Rgb _lastAlive = HealthFull;

    /// <summary>Forget the death fade (mod quit / life-cycle boundary).</summary>
    public void Reset()
    {
        _deathTime = -1f;
        _lastAlive = HealthFull;
    }

    /// <summary>Starts the death fade from the last alive color, if not already dying.</summary>
    public void OnDeath(float time)
    {
        // Repeated calls while dead keep the first start time, so the fade is not restarted every
        // frame.
        if (_deathTime >= 0f)
        {
            return;
        }

        _deathTime = time;
        _deathStart = _lastAlive;
    }

    /// <summary>
    /// Next lightbar color for this frame, or <c>false</c> when the plugin should leave the
    /// whole bar alone (feature off).
    /// </summary>
    public bool Compute(GameInputs g, HapticsSettings s, float time, out Rgb color)
    {
        color = Rgb.Black;
        if (!s.Enabled || s.Lightbar == LightbarMode.Off)
        {
            return false;
        }

        if (!g.InGame)
        {
            // Leaving a game clears the death state and resets the last alive color to green.
            Reset();
            color = s.StaticColor.Scale(s.LightbarBrightness);
            return true;
        }

        if (g.Dead)
        {
            OnDeath(time);
            // t = elapsed / 2 s, clamped by Lerp: 1 s after death the bar is at half the last
            // alive color.
            color = Rgb.Lerp(_deathStart, Rgb.Black, (time - _deathTime) / DeathFadeSeconds)
                .Scale(s.LightbarBrightness);
            return true;
        }

        // Revival clears only the time; _deathStart is overwritten on the next death.
        _deathTime = -1f;   // revived (or a fresh life): a later death must fade again

        // Battery is checked before the cruiser.
        Rgb c;
        if (s.Lightbar == LightbarMode.Static)
        {
            c = s.StaticColor;
        }
        else if (s.JetpackBatteryLight && g.HeldItem == HeldItemKind.Jetpack && g.Jetpack.Held)
        {
            c = BatteryColor(g.Jetpack.Battery01);
        }
        else if (s.Lightbar == LightbarMode.CruiserHp && (g.Cruiser.InControl || g.Cruiser.Passenger))
        {
            c = HealthColor(g.Cruiser.Health01);
        }
        else if (g.CriticallyInjured && s.CriticalPulse)
        {
            c = CriticalRed.Scale(PulseFactor(time));
        }
        else
        {
            c = HealthColor(g.Health / 100f);
        }

        // Stored before brightness scaling, so a death fade begins from the unscaled color.
        _lastAlive = c;
        color = c.Scale(s.LightbarBrightness);
        return true;
    }

    /// <summary>Green above 50% health, amber approaching 50%, red below 20%.</summary>
    public static Rgb HealthColor(float health01)
    {
        var h = Rgb.Clamp01(health01);
        if (h >= 0.5f)
        {
            // Health 0.75 is halfway between amber and green.
            return Rgb.Lerp(HealthMid, HealthFull, (h - 0.5f) / 0.5f);
        }

        if (h >= 0.2f)
        {
            return Rgb.Lerp(HealthLow, HealthMid, (h - 0.2f) / 0.3f);
        }

        // Below 0.2 the ramp reaches pure red at 0 health.
        return Rgb.Lerp(CriticalRed, HealthLow, h / 0.2f);
    }

    /// <summary>Cyan-blue → red by jetpack battery.</summary>
    public static Rgb BatteryColor(float battery01) => Rgb.Lerp(BatteryEmpty, BatteryFull, battery01);

    /// <summary>Brightness breath in [0.25, 1].</summary>
    public static float PulseFactor(float time) => 0.25f + (0.75f * (0.5f + (0.5f * (float)Math.Sin(2.0 * Math.PI * PulseHz * time))));
}
