/*
 * Thirty-three haptic event identifiers with implicit values from zero in declaration order, so
 * inserting a member renumbers every member after it; any code that stores or compares the numbers
 * instead of the names depends on this order staying put.
 */
namespace DualSenseHaptics.Core
{
    public enum HapticEvent
    {
        ShakeSmall,

        ShakeBig,

        ShakeLong,

        ShakeVeryStrong,

        Damage,

        FallDamage,

        Death,

        CriticalInjury,

        HeartbeatLub,

        HeartbeatDub,

        Landing,

        HardLanding,

        ShipDoorsOpen,

        ShipTakeoff,

        FiredAlarm,

        FiredAirlock,

        ShovelSwing,

        ShovelHit,

        KnifeHit,

        ShotgunFire,

        JetpackIgnite,

        IgnitionStart,

        GearShift,

        TurboBoost,

        CarDestroyed,

        Footstep,

        FearBeat,

        InsanityBeat,

        FearJolt,

        WalkieKeyUp,

        WalkieSquelch,

        WalkiePtt,

        GyroToggle,
    }
}
