/*
 * Shake strengths, plus Constant, numbered from zero upward.
 */
namespace DualSenseHaptics.Core
{
    public enum ShakeKind
    {
        Small = 0,

        Big = 1,

        Long = 2,

        VeryStrong = 3,

        Constant = 4,
    }
}
