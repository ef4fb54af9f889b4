namespace DualSenseHaptics.Core.Immersion
{
    /// <summary>
    /// Detects sudden rises in the fear level that do not come right after a
    /// camera shake.
    /// </summary>
    public sealed class FearJoltDetector
    {
        public const float MinRise = 0.25f;
        public const float ShakeSuppression = 0.3f;
        public const float Cooldown = 1f;

        bool _has;
        float _last;
        /// <summary>
        /// Negative infinity lets the very first jolt pass the cooldown.
        /// </summary>
        float _lastJolt = float.NegativeInfinity;

        public void Reset()
        {
            // _last is left as is; it is reseeded on the next sample because _has is false.
            _has = false;
            _lastJolt = float.NegativeInfinity;
        }

        /// <summary>
        /// `lastShakeTime` is when the last camera shake started, on the same
        /// clock as `time`.
        /// </summary>
        public bool Update(float fearLevel, float time, float lastShakeTime)
        {
            if (!ImmersionMath.Finite(fearLevel)) return false;
            if (!_has)
            {
                _has = true;
                _last = fearLevel;
                return false;
            }
            // _last is updated before the filters, so a rise that gets suppressed cannot fire on a
            // later frame.
            var delta = fearLevel - _last;
            _last = fearLevel;

            if (delta < MinRise) return false;
            // A rise within 0.3 s of a shake is taken as caused by it. A shake at 10.0 s hides
            // rises until 10.3 s.
            if (time - lastShakeTime < ShakeSuppression) return false;
            if (time - _lastJolt < Cooldown) return false;

            _lastJolt = time;
            return true;
        }
    }
}
