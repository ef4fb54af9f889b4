/*
 * Fifteen haptic categories; the values are implicit and count up from zero in declaration order.
 */
namespace DualSenseHaptics.Core
{
    public enum HapticCategory
    {
        CameraShake,

        Damage,

        Death,

        Heartbeat,

        Landing,

        Ship,

        Items,

        Jetpack,

        Cruiser,

        Footsteps,

        Fear,

        Insanity,

        Walkie,

        Ears,

        Feedback,
    }
}
