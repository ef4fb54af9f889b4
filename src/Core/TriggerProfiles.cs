using System;
using DualSenseHaptics.Core.ThirdParty;

namespace DualSenseHaptics.Core;

/// <summary>
/// Per-path adaptive-trigger computations. Each writes an 11-byte trigger effect block
/// (mode then 10 parameters), falling back to Off when the effect cannot be generated.
/// </summary>
public static class TriggerProfiles
{
    /// <summary>Writes the Off effect into the block.</summary>
    public static void Off(byte[] block) => TriggerEffectGenerator.Off(block, 0);

    /// <summary>0..8 effect strength times a 0..1 intensity scale, rounded and clamped
    /// to 1..8. 0 means the effect is off.</summary>
    public static byte ScaleStrength(int strength, float k)
    {
        // The scale is clamped first, so k above 1 cannot raise strength.
        k = Rgb.Clamp01(k);
        if (strength <= 0 || k <= 0f) return 0;
        int v = (int)Math.Round(strength * k, MidpointRounding.AwayFromZero);
        // Any positive product keeps the effect on. For example, 2 × 0.1 = 0.2 becomes 1.
        return (byte)(v < 1 ? 1 : v > 8 ? 8 : v);
    }

    /// <summary>Melee/weapon: a single firm click between positions 2 and 6, strength 6
    /// scaled.</summary>
    public static void Melee(byte[] block, float strengthScale)
    {
        // For example, scale 0.5 gives strength 3.
        byte s = ScaleStrength(6, strengthScale);
        if (s == 0 || !TriggerEffectGenerator.Weapon(block, 0, 2, 6, s))
            Off(block);
    }

    /// <summary>Jetpack feel:
    /// not held or broken: Off.
    /// held, not flying: a rest wall (Feedback strength 2 from position 2).
    /// flying: Vibration amplitude 2..7 and frequency 18..40 with thrust 0%..100%.</summary>
    public static void Jetpack(byte[] block, JetpackInputs j, float strengthScale)
    {
        if (!j.Held || j.Broken)
        {
            Off(block);
            return;
        }

        if (!j.Active)
        {
            // A rest wall on purpose, not Off: the user feels where the trigger bites.
            byte rest = ScaleStrength(2, strengthScale);
            if (rest == 0 || !TriggerEffectGenerator.Feedback(block, 0, 2, rest))
                Off(block);
            return;
        }

        // In flight: continuous mapping, no steps.
        float power = Rgb.Clamp01(j.Power01);
        // Math.Round here rounds half to even, unlike ScaleStrength. Power 0.5 gives 2 + 2 = 4;
        // power 1 gives 7.
        byte amp = ScaleStrength(2 + (int)Math.Round(power * 5), strengthScale);
        // The frequency is 18..40 and never 0, so it alone cannot turn the effect Off. Power 0.5
        // gives 29.
        byte freq = (byte)(18 + (int)Math.Round(power * 22));
        if (amp == 0 || !TriggerEffectGenerator.Vibration(block, 0, 1, amp, freq))
            Off(block);
    }
}
