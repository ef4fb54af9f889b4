using System;

namespace DualSenseHaptics.Core.Immersion
{
    /// <summary>
    /// Follows the game's fear heartbeat timer: every step down while the sound
    /// plays is a beat. When the timer stops moving, a fallback clock paced by
    /// the fear level takes over.
    /// </summary>
    public sealed class FearBeatDetector
    {
        public const float ActiveHold = 0.25f;
        public const float FreezeSeconds = 0.5f;
        public const float FearStart = 0.5f;

        /// <summary>The fallback stops once its interval exceeds this while fear is low.</summary>
        public const float StopInterval = 1.3f;

        /// <summary>How fast the fallback interval follows the fear level.</summary>
        public const float IntervalSlewPerSecond = 0.3f;

        bool _hasLast;
        float _lastTimer;
        float _sinceStep = float.MaxValue;
        bool _fallbackPlaying;
        float _fallbackInterval;
        float _fallbackElapsed;

        /// <summary>
        /// The vanilla clock stepped within ActiveHold.
        /// </summary>
        public bool VanillaActive { get { return _sinceStep <= ActiveHold; } }

        /// <summary>True while our own fallback clock owns the beats.</summary>
        public bool FallbackActive { get { return _fallbackPlaying; }  }

        /// <summary>True while either clock means "fear is beating right now".</summary>
        public bool Active { get { return VanillaActive || _fallbackPlaying; } }

        /// <summary>Strength of the last beat.</summary>
        public float Strength { get; private set; }

        public int Beats { get; private set; }

        public void Reset()
        {
            _hasLast = false;
            _sinceStep = float.MaxValue;
            _fallbackPlaying = false;
            _fallbackElapsed = 0f;
            Strength = 0f;
        }

        /// <summary>
        /// `timer` is the game's heartbeat timer; `playing`/`volume` describe the
        /// heartbeat sound. Returns true when either clock produces a beat.
        /// </summary>
        public bool Update(float dt, float timer, bool playing, float volume, float fearLevel)
        {
            // Zero, negative, NaN or infinite dt all count as no time passing.
            if (!(dt > 0f) || float.IsInfinity(dt)) dt = 0f;
            if (!ImmersionMath.Finite(timer)) timer = 0f;
            if (!ImmersionMath.Finite(fearLevel)) fearLevel = 0f;

            if (!_hasLast)
            {
                _hasLast = true;
                _lastTimer = timer;
                return false;
            }

            var beat = false;
            // Any change marks the clock as alive, but only a step down while the sound plays is a
            // beat.
            if (timer != _lastTimer)
            {
                _sinceStep = 0;
                if (timer < _lastTimer && playing)
                {
                    beat = true;
                    Strength = ImmersionMath.Finite(volume) ? Rgb.Clamp01(volume) : 1f;
                }
            }
            else if (_sinceStep < float.MaxValue)
            {
                _sinceStep += dt;
            }
            _lastTimer = timer;

            if (VanillaActive)
            {
                _fallbackPlaying = false;
                _fallbackElapsed = 0f;
            }
            else if (_sinceStep >= FreezeSeconds)
            {
                beat |= Fallback(dt, fearLevel);
            }

            if (beat) Beats++;
            return beat;
        }

        bool Fallback(float dt, float fearLevel)
        {
            // Higher fear means a shorter interval: fear 1.0 gives 0.4 s, fear 0.5 gives 0.9 s. It
            // grows again above 1.4.
            var desired = System.Math.Abs(fearLevel - 1.4f);

            if (!_fallbackPlaying)
            {
                if (fearLevel <= FearStart) return false;
                _fallbackPlaying = true;
                // The fallback starts at the target interval, with no slew from an old value.
                _fallbackInterval = desired;
                _fallbackElapsed = 0f;
            }

            // With the slew at 0.3 per second, a jump from a 0.9 s to a 0.4 s interval takes about
            // 1.7 s.
            _fallbackInterval = ImmersionMath.MoveTowards(
                _fallbackInterval, desired, IntervalSlewPerSecond * dt);

            // It stops only when both fear is low and the interval has drifted past 1.3 s, which
            // gives hysteresis against the start rule.
            if (_fallbackInterval > StopInterval && fearLevel <= FearStart)
            {
                _fallbackPlaying = false;
                return false;
            }

            _fallbackElapsed += dt;
            if (_fallbackElapsed < _fallbackInterval) return false;

            _fallbackElapsed = 0f;
            // Fear 1.0 gives |0.4−1|+0.55 = 1.15, which clamps to 1. Fear 0.5 gives 0.65.
            Strength = Rgb.Clamp01(System.Math.Abs(desired - 1f) + 0.55f);
            return true;
        }
    }
}
