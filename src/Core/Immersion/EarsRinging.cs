namespace DualSenseHaptics.Core.Immersion
{
    /// <summary>
    /// Ringing starts when the timer rises and fades with it as it counts
    /// down; it stops once the timer reaches 0.
    /// </summary>
    public sealed class EarsRinging
    {
        public const float Peak = 0.3f;

        bool _has;
        float _last;

        public bool Ringing { get; private set; }

        public void Reset()
        {
            _has = false;
            Ringing = false;
        }

        public float Update(float timer)
        {
            if (!ImmersionMath.Finite(timer)) timer = 0f;

            // The small margin keeps float jitter from counting as a new rise.
            if (_has && timer > _last + 1e-4f) Ringing = true;
            _has = true;
            _last = timer;

            if (timer <= 0f) Ringing = false;
            // The timer is capped at 1, so output is at most 0.3, and it fades linearly as the
            // timer falls below 1.
            return Ringing ? Peak * Rgb.Clamp01(timer) : 0f;
        }
    }
}
