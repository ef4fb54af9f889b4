namespace DualSenseHaptics.Core
{
    /// <summary>
    /// Why the scheduler decided to send; None means skip this frame.
    /// </summary>
    public enum SendReason
    {
        None = 0,

        First = 1,

        Forced = 2,

        Retry = 3,

        Actuators = 4,

        Lights = 5,

        /// <summary>
        /// Periodic resend with no state change.
        /// </summary>
        Keepalive = 6,
    }
}
