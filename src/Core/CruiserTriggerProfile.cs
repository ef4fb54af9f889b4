using DualSenseHaptics.Core.ThirdParty;

namespace DualSenseHaptics.Core;

/// <summary>
/// Cruiser adaptive triggers: one trigger is the gas, the other the brake (the sides come with the blocks).
/// Stateful: the gas level and the brake amplitude only move on meaningful steps
/// (see <see cref="Step"/>).
/// </summary>
public sealed class CruiserTriggerProfile
{
    /// <summary>
    /// A threshold above 0.5 keeps a target hovering near x.5 from flipping between two levels
    /// every frame. For example, held 4 with target 4.55 stays 4; target 4.7 moves to 5.
    /// </summary>
    public const float Hysteresis = 0.6f;
    /// <summary>
    /// Speed is in m/s.
    /// </summary>
    public const float IdleSpeed = 1f;
    /// <summary>
    /// Trigger position on the generator's 0..9 scale.
    /// </summary>
    public const int BrakeWallZone = 5;
    public const int BrakeWallStrength = 5;

    // Speed mapping for the brake: above HardBrakeSpeed a held brake vibrates, growing
    // until MaxBrakeSpeed.
    public const float HardBrakeSpeed = 8f;
    /// <summary>
    /// Above this speed the brake amplitude stays at its maximum.
    /// </summary>
    public const float MaxBrakeSpeed = 25f;

    /// <summary>
    /// -1 lies outside every [min..max], so the next Step takes the target directly.
    /// </summary>
    private int _gasLevel = -1;   // Feedback amplitude, held until a level change of >0.6
    private int _brakeAmp = -1;   // Vibration amplitude, held until a change of >0.6

    public void Reset()
    {
        _gasLevel = -1;
        _brakeAmp = -1;
    }

    /// <summary>
    /// True when the local player controls the cruiser, it is intact, the ignition is on and
    /// it is not in park. Otherwise both triggers are cleared.
    /// </summary>
    public static bool Active(CruiserInputs c)
        => c.InControl && !c.Destroyed && c.Ignition && c.Gear != CruiserGear.Park;

    /// <summary>
    /// <paramref name="gasBlock"/>/<paramref name="brakeBlock"/> are trigger effect payloads;
    /// exactly one path writes each block per call.
    /// </summary>
    public void Compute(CruiserInputs c, float strengthScale, byte[] gasBlock, byte[] brakeBlock)
    {
        // Leaving the active state drops the held levels, so re-entry starts fresh.
        if (!Active(c))
        {
            Reset();
            TriggerProfiles.Off(gasBlock);
            TriggerProfiles.Off(brakeBlock);
            return;
        }

        float rpm = Rgb.Clamp01(c.Rpm01);

        // Gas. Resistance grows through the rev range.
        if (c.Speed < IdleSpeed && !c.GasPressed)
        {
            // Standing still with the gas released: a faint idle buzz.
            _gasLevel = -1;
            // ScaleStrength returns at least 1 unless the scale is 0. The buzz is therefore always
            // present unless triggers are scaled to zero.
            byte neutral = TriggerProfiles.ScaleStrength(1, strengthScale);
            if (neutral == 0 || !TriggerEffectGenerator.Vibration(gasBlock, 0, 0, neutral, 25))
                TriggerProfiles.Off(gasBlock);
        }
        else
        {
            // The target runs 2..7 with rpm. For example, rpm 0.5 gives 4.5, which a fresh level
            // rounds to 5.
            _gasLevel = Step(_gasLevel, 2f + rpm * 5f, 2, 7);
            byte gas = TriggerProfiles.ScaleStrength(_gasLevel, strengthScale);
            if (gas == 0 || !TriggerEffectGenerator.Feedback(gasBlock, 0, 1, gas))
                TriggerProfiles.Off(gasBlock);
        }

        // Brake: a hard brake at speed vibrates, stronger with speed; otherwise
        // a resting wall late in the pull.
        if (c.BrakePressed && c.Speed > HardBrakeSpeed)
        {
            // Speed is above 8 here, so speed01 is in (0..1]. For example, 16.5 m/s gives 8.5/17 =
            // 0.5, a target of 4.
            float speed01 = (System.Math.Min(c.Speed, MaxBrakeSpeed) - HardBrakeSpeed) / (MaxBrakeSpeed - HardBrakeSpeed);
            _brakeAmp = Step(_brakeAmp, 2f + speed01 * 4f, 2, 6);
            byte brake = TriggerProfiles.ScaleStrength(_brakeAmp, strengthScale);
            if (brake == 0 || !TriggerEffectGenerator.Vibration(brakeBlock, 0, 2, brake, 45))
                TriggerProfiles.Off(brakeBlock);
        }
        else
        {
            // Releasing the hard brake clears the held amplitude.
            _brakeAmp = -1;
            byte rest = TriggerProfiles.ScaleStrength(BrakeWallStrength, strengthScale);
            if (rest == 0 || !TriggerEffectGenerator.Feedback(brakeBlock, 0, BrakeWallZone, rest))
                TriggerProfiles.Off(brakeBlock);
        }
    }

    /// <summary>
    /// Hysteresis step for an integer effect level: <paramref name="target"/> is rounded and
    /// clamped into [min..max], and the held value only moves when it differed by more than
    /// <see cref="Hysteresis"/>. A held value outside [min..max] takes the target directly.
    /// </summary>
    public static int Step(int current, float target, int min, int max)
    {
        // NaN fails both comparisons below, so it is mapped to min first.
        if (float.IsNaN(target)) target = min;
        if (target < min) target = min;
        if (target > max) target = max;
        // Rounding is away from zero: 4.5 becomes 5.
        if (current < min || current > max) return (int)System.Math.Round(target, System.MidpointRounding.AwayFromZero);
        if (System.Math.Abs(target - current) <= Hysteresis) return current;
        return (int)System.Math.Round(target, System.MidpointRounding.AwayFromZero);
    }
}
