using System;

namespace DualSenseHaptics.Core.Immersion
{
    /// <summary>A heartbeat that happened, and what drove it.</summary>
    public readonly struct Beat
    {
        public Beat(BeatSource source, float strength)
        {
            Source = source;
            Strength = strength;
        }

        public BeatSource Source { get; }
        public float Strength { get; }

        public override string ToString() { return Source + "@" + Strength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// One heartbeat channel, one step per frame. Fear wins over critical, critical
    /// over insanity. Fear beats on the detector's clock while it is active,
    /// otherwise on a clock paced by the haunt volume.
    /// </summary>
    public sealed class HeartbeatChannel
    {
        /// <summary>The critical source: one beat every 0.95 s.</summary>
        public const float CriticalPeriod = 0.95f;

        /// <summary>Fear beat strength multiplier while critically injured.</summary>
        public const float CriticalFearBoost = 1.2f;

        /// <summary>Beats closer together than this are dropped.</summary>
        public const float MinGap = 0.3f;

        public const float InsanityThreshold = 0.6f;
        public const float InsanityPeriodSlow = 1.2f;
        public const float InsanityPeriodFast = 0.9f;
        public const float InsanityStrengthMin = 0.1f;
        public const float InsanityStrengthMax = 0.22f;

        /// <summary>Haunt volume below this does not drive a heartbeat.</summary>
        public const float HauntThreshold = 0.05f;

        /// <summary>Haunt beat period at the lowest volume.</summary>
        public const float HauntPeriodSlow = 1f;

        /// <summary>Haunt beat period at full volume.</summary>
        public const float HauntPeriodFast = 0.6f;

        float _time;
        float _lastBeat = float.NegativeInfinity;
        float _next = float.NaN;
        BeatSource _clock;

        /// <summary>Tracks the game's fear heartbeat clock.</summary>
        public FearBeatDetector Detector { get; } = new FearBeatDetector();

        public BeatSource Active { get; private set; }

        public void Reset()
        {
            Detector.Reset();
            _lastBeat = float.NegativeInfinity;
            _next = float.NaN;
            _clock = BeatSource.None;
            Active = BeatSource.None;
        }

        /// <summary>
        /// `alive` is the locally observed state; while it is false nothing beats,
        /// though the detector is still fed.
        /// </summary>
        public bool Tick(float dt, GameInputs g, HapticsSettings s, bool alive, out Beat beat)
        {
            if (g == null) throw new ArgumentNullException("g");
            if (s == null) throw new ArgumentNullException("s");
            if (!(dt > 0f) || float.IsInfinity(dt)) dt = 0f;
            // Local time only; beat spacing uses this, not the game clock.
            _time += dt;
            beat = default(Beat);

            // Every step feeds the detector, or its silence would read as a freeze.
            var vanilla = Detector.Update(dt, g.HeartbeatTimer,
                g.HeartbeatPlaying, g.HeartbeatVolume, g.FearLevel);

            if (!alive)
            {
                Active = BeatSource.None;
                _clock = BeatSource.None;
                // Clock state is dropped so beats restart fresh after revival, while _lastBeat
                // still enforces the minimum gap.
                _next = float.NaN;
                return false;
            }

            var fear = s.IsEnabled(HapticCategory.Fear);
            // Haunt only counts when fear haptics are on, and at 0.05 or above.
            var haunt = fear && s.GhostGirlHeartbeat && ImmersionMath.Finite(g.HauntVolume) && g.HauntVolume >= HauntThreshold
                ? Rgb.Clamp01(g.HauntVolume) : 0f;

            // The detector is checked whether or not it beat this frame, so an active vanilla
            // clock keeps ownership between its beats.
            var clock = fear && Detector.Active;

            var critical = s.IsEnabled(HapticCategory.Heartbeat) && g.CriticallyInjured;
            var insanity = s.IsEnabled(HapticCategory.Insanity) && g.Insanity01 >= InsanityThreshold && g.InsideFactory && !g.ShipPhase;

            if (clock || haunt > 0f)
                Active = BeatSource.Fear;
            else if (critical)
                Active = BeatSource.Critical;
            else if (insanity)
                Active = BeatSource.Insanity;
            else
                Active = BeatSource.None;

            bool due;
            float strength;

            switch (Active)
            {
                case BeatSource.Fear:
                    if (clock)
                    {
                        // The detector's own beats are used, so the local clock is cleared to
                        // start fresh if haunt takes over later.
                        _clock = BeatSource.None;
                        _next = float.NaN;
                        due = vanilla;
                        strength = Math.Max(Detector.Strength, haunt);
                    }
                    else
                    {
                        // Volume 0.5 gives a 0.8 s period.
                        due = Clock(BeatSource.Fear, ImmersionMath.Lerp(HauntPeriodSlow, HauntPeriodFast, haunt));
                        strength = haunt;
                    }

                    // The boost can push strength above 1.
                    if (g.CriticallyInjured) strength *= CriticalFearBoost;
                    break;

                case BeatSource.Critical:
                    due = Clock(BeatSource.Critical, CriticalPeriod);
                    strength = 1f;
                    break;

                case BeatSource.Insanity:
                    // Insanity 0.8 gives k = 0.5, for a 1.05 s period and 0.16 strength.
                    var k = (g.Insanity01 - InsanityThreshold) / (1f - InsanityThreshold);
                    due = Clock(BeatSource.Insanity, ImmersionMath.Lerp(InsanityPeriodSlow, InsanityPeriodFast, k));
                    strength = ImmersionMath.Lerp(InsanityStrengthMin, InsanityStrengthMax, k);
                    break;

                default:
                    _clock = BeatSource.None;
                    _next = float.NaN;
                    return false;
            }

            // The gap check comes after the source is chosen, so switching sources cannot
            // double-beat within 0.3 s.
            if (!due || _time - _lastBeat < MinGap) return false;
            _lastBeat = _time;
            beat = new Beat(Active, strength);
            return true;
        }

        bool Clock(BeatSource source, float period)
        {
            if (_clock != source || float.IsNaN(_next))
            {
                _clock = source;
                // A new clock keeps spacing from the last beat of any source, or fires at once if
                // none has beaten yet.
                _next = float.IsNegativeInfinity(_lastBeat) ? _time : Math.Max(_time, _lastBeat + period);
            }
            if (_time < _next) return false;

            _next += period;
            // After a long stall the clock skips ahead instead of firing a burst of overdue beats.
            if (_next <= _time) _next = _time + period;
            return true;
        }
    }
}
