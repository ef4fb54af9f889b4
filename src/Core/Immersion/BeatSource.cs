/*
 * Beat source, with None at zero followed by three named sources.
 */
namespace DualSenseHaptics.Core.Immersion
{
    public enum BeatSource
    {
        None = 0,

        Fear = 1,

        Critical = 2,

        Insanity = 3,
    }
}
