namespace DualSenseHaptics.Core.Immersion
{
    /// <summary>
    /// Turns a sampled state into edges. The first sample reports none, so a
    /// state already in progress does not fire a spurious start.
    /// </summary>
    public sealed class EdgeDetector
    {
        bool _has;

        public bool Value { get; private set; }

        public Edge Update(bool value)
        {
            // The first sample only records the state and never fires an edge.
            if (!_has)
            {
                _has = true;
                Value = value;
                return Edge.None;
            }
            if (value == Value) return Edge.None;

            Value = value;
            return value ? Edge.Rising : Edge.Falling;
        }

        /// <summary>Seeds the first sample without reporting a transition.</summary>
        public void Reset(bool value = false)
        {
            // Marks the detector as seeded, so the next Update compares against this value instead
            // of being swallowed as the first sample.
            _has = true;
            Value = value;
        }
    }
}
