/*
 * Small float helpers shared by the immersion detectors. They normalize levels into 0..1,
 * interpolate with a clamped factor, step toward a target by a fixed amount, and test for
 * finiteness so callers can replace NaN or infinite inputs.
 */
using System;

namespace DualSenseHaptics.Core.Immersion
{
    public static class ImmersionMath
    {
        /// <summary>Normalized insanity level 0..1.</summary>
        public static float Insanity01(float level, float max)
        {
            if (!(max > 0f) || float.IsInfinity(max) || float.IsNaN(level)) return 0f;
            return Rgb.Clamp01(level / max);
        }

        /// <summary>
        /// Normalized voice level 0..1. NaN and negative amplitudes mean
        /// "unknown", which reads as full level, not silence.
        /// </summary>
        public static float Voice01(float amplitude)
        {
            if (float.IsNaN(amplitude) || amplitude < 0f) return 1f;
            // An amplitude of 0.005 maps to 0.6, and anything at or above about 0.0083 saturates
            // at 1.
            return Rgb.Clamp01(amplitude * 120f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Rgb.Clamp01(t);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            var d = target - current;
            // Snaps to the target once it is within one step, so the result never overshoots. For
            // example, 1.0 moving toward 0.5 with step 0.3 gives 0.7, then 0.5.
            if (Math.Abs(d) <= maxDelta) return target;
            return current + Math.Sign(d) * maxDelta;
        }

        public static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
