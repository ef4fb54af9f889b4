/*
 * Holds the player's gyro options and turns one frame's angular delta into a clamped look
 * addition. Shape maps the delta's Y to yaw (negated) and its X to pitch, then applies inversion.
 * Next it scales down motion slower than the tightening threshold, applies sensitivity and
 * vertical scale, and finally clamps each axis to the per-frame ceiling.
 */
using System;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>Player-facing gyro options.</summary>
    public sealed class GyroSettings
    {
        /// <summary>Multiplier on the converted degrees.</summary>
        public float Sensitivity { get; set; } = 1.5f;

        public bool InvertYaw { get; set; }
        public bool InvertPitch { get; set; }

        /// <summary>Motion below this angular speed is attenuated
        /// (micro-corrections while aiming). 0 disables.</summary>
        public float TighteningThreshold { get; set; }

        /// <summary>Extra multiplier on pitch, on top of sensitivity.</summary>
        public float VerticalScale { get; set; } = 1f;

        /// <summary>Per-frame ceiling, applied after sensitivity.</summary>
        public float MaxDegreesPerFrame { get; set; } = 30f;
    }

    /// <summary>Turns a per-frame angular delta into a look-vector addition.</summary>
    public static class GyroShaper
    {
        public static LookVec Shape(in GyroDelta d, GyroSettings s)
        {
            if (s == null) throw new ArgumentNullException("s");

            var yaw = -d.Y;
            var pitch = d.X;
            // A NaN or infinite delta yields no movement instead of spreading into the look
            // vector.
            if (!Finite(yaw) || !Finite(pitch)) return LookVec.Zero;

            if (s.InvertYaw) yaw = -yaw;
            if (s.InvertPitch) pitch = -pitch;

            var tight = s.TighteningThreshold;
            if (tight > 0f && d.Seconds > 0f)
            {
                var speed = (float)Math.Sqrt(yaw * yaw + pitch * pitch) / d.Seconds;
                if (speed < tight)
                {
                    // Attenuation is proportional to speed. For example, with a threshold of 10
                    // and a speed of 5, k is 0.5 and both axes are halved.
                    var k = speed / tight;
                    yaw *= k;
                    pitch *= k;
                }
            }

            var sensitivity = Finite(s.Sensitivity) ? Math.Max(0f, s.Sensitivity) : 0f;
            var vertical = Finite(s.VerticalScale) ? s.VerticalScale : 1f;

            yaw *= sensitivity;
            pitch *= sensitivity * vertical;

            // An invalid or non-positive ceiling falls back to 30. With the default sensitivity of
            // 1.5, a 25 degree yaw becomes 37.5 and is clamped to 30.
            var max = Finite(s.MaxDegreesPerFrame) && s.MaxDegreesPerFrame > 0f
                ? s.MaxDegreesPerFrame : 30f;
            return new LookVec(Clamp(yaw, max), Clamp(pitch, max));
        }

        static float Clamp(float v, float max)
        {
            return v > max ? max : (v < -max ? -max : v);
        }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
