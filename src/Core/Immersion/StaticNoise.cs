using System;

namespace DualSenseHaptics.Core.Immersion
{
    /// <summary>
    /// A quiet random level between Min and Max, redrawn uniformly at RateHz
    /// and held constant between redraws.
    /// </summary>
    public sealed class StaticNoise
    {
        public const float Min = 0.04f;
        public const float Max = 0.12f;
        public const float RateHz = 20f;

        readonly Random _rng;
        float _nextChange = float.NegativeInfinity;

        public StaticNoise(int seed = 24301)
        {
            // The fixed default seed makes the sequence repeat between runs unless another seed is
            // given.
            _rng = new Random(seed);
        }

        public float Level { get; private set; }

        /// <summary>How many times the level has been redrawn.</summary>
        public int Changes { get; private set; }

        public float Next(float time)
        {
            if (time >= _nextChange)
            {
                Level = Min + (float)_rng.NextDouble() * (Max - Min);
                // Normally the next change steps by 50 ms to keep pace. After a gap longer than
                // one period it resyncs to the current time, so missed redraws are not replayed.
                _nextChange = float.IsNegativeInfinity(_nextChange) || time - _nextChange > 1f / RateHz
                    ? time + 1f / RateHz
                    : _nextChange + 1f / RateHz;
                Changes++;
            }
            return Level;
        }

        /// <summary>Restarts the noise: the next Next() redraws immediately.</summary>
        public void Restart()
        {
            _nextChange = float.NegativeInfinity;
        }
    }
}
