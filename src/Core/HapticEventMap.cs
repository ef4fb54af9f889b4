/*
 * Keeps a per-event table of Envelope values that can be read or replaced at run time, plus static
 * helpers that classify and translate events. CreateDefault is the only way to build an instance
 * and fills the table with tuned values; Get and Set then read and change it. CategoryOf groups
 * events into categories, and TryMapShake turns a shake kind into an event. ForDamage combines the
 * table with DamageScale so that a damage envelope's strength follows the damage taken.
 */
using System;
using System.Collections.Generic;

namespace DualSenseHaptics.Core
{
    /// <summary>
    /// Editable table of game event -> actuator envelope.
    /// </summary>
    public sealed class HapticEventMap
    {
        public const int CategoryCount = 15;

        /// <summary>
        /// Keyed by event; Set may add keys that the defaults do not contain.
        /// </summary>
        private readonly Dictionary<HapticEvent, Envelope> _table;

        /// <summary>
        /// Private, so instances come only from CreateDefault; the dictionary passed in is kept as
        /// is, without a copy.
        /// </summary>
        private HapticEventMap(Dictionary<HapticEvent, Envelope> table)
        {
            _table = table;
        }

        /// <summary>
        /// Tuned default envelopes for every event.
        /// </summary>
        public static HapticEventMap CreateDefault()
        {
            // Fills 33 entries, and each event given a value here also has a case in CategoryOf,
            // so CategoryOf does not throw for any of them. A sixth constructor argument is passed
            // for only a few events, such as HeartbeatDub and FiredAirlock.
            Dictionary<HapticEvent, Envelope> table = new Dictionary<HapticEvent, Envelope>();
            table[HapticEvent.ShakeSmall] = new Envelope(0.20f, 0.30f, 0f, 0.06f, 0.12f);
            table[HapticEvent.ShakeBig] = new Envelope(0.55f, 0.45f, 0f, 0.12f, 0.30f);
            table[HapticEvent.ShakeLong] = new Envelope(0.35f, 0.20f, 0.30f, 1.40f, 0.80f);
            table[HapticEvent.ShakeVeryStrong] = new Envelope(0.95f, 0.70f, 0f, 0.25f, 0.55f);
            table[HapticEvent.Damage] = new Envelope(0.50f, 0.60f, 0f, 0.08f, 0.22f);
            table[HapticEvent.FallDamage] = new Envelope(0.90f, 0.35f, 0f, 0.10f, 0.35f);
            table[HapticEvent.Death] = new Envelope(1.00f, 0.60f, 0f, 0.60f, 1.40f);

            // Critical-HP heartbeat.
            table[HapticEvent.CriticalInjury] = new Envelope(0.70f, 0.20f, 0f, 0.15f, 0.40f);
            table[HapticEvent.HeartbeatLub] = new Envelope(0.45f, 0f, 0.02f, 0.05f, 0.10f);
            table[HapticEvent.HeartbeatDub] = new Envelope(0.28f, 0f, 0.02f, 0.04f, 0.10f, 0.20f);

            table[HapticEvent.Landing] = new Envelope(0.25f, 0.10f, 0f, 0.04f, 0.10f);
            table[HapticEvent.HardLanding] = new Envelope(0.60f, 0.25f, 0f, 0.08f, 0.22f);

            table[HapticEvent.ShipDoorsOpen] = new Envelope(0.30f, 0.15f, 0.05f, 0.20f, 0.40f, 1f);
            table[HapticEvent.ShipTakeoff] = new Envelope(0.40f, 0.15f, 0.60f, 2.00f, 1.50f);
            table[HapticEvent.FiredAlarm] = new Envelope(0.20f, 0.35f, 0f, 0.30f, 0.30f, 5f);
            table[HapticEvent.FiredAirlock] = new Envelope(1.0f, 0.8f, 0.2f, 2.5f, 2.0f, 14.6f);

            // Shovel.
            table[HapticEvent.ShovelSwing] = new Envelope(0f, 0.25f, 0.03f, 0.04f, 0.08f);
            table[HapticEvent.ShovelHit] = new Envelope(0.65f, 0.50f, 0f, 0.07f, 0.18f);
            // Knife.
            table[HapticEvent.KnifeHit] = new Envelope(0.30f, 0.55f, 0f, 0.05f, 0.10f);
            // Shotgun.
            table[HapticEvent.ShotgunFire] = new Envelope(1.00f, 0.90f, 0f, 0.08f, 0.30f);

            // Jetpack ignition.
            table[HapticEvent.JetpackIgnite] = new Envelope(0.55f, 0.35f, 0f, 0.10f, 0.25f);

            // Cruiser.
            table[HapticEvent.IgnitionStart] = new Envelope(0.50f, 0.20f, 0.05f, 0.25f, 0.45f);
            table[HapticEvent.GearShift] = new Envelope(0.25f, 0.30f, 0f, 0.04f, 0.08f);
            table[HapticEvent.TurboBoost] = new Envelope(0.80f, 0.50f, 0f, 0.30f, 0.50f);
            table[HapticEvent.CarDestroyed] = new Envelope(1.00f, 0.90f, 0f, 0.50f, 1.20f);

            // Footsteps.
            table[HapticEvent.Footstep] = new Envelope(0.06f, 0f, 0f, 0.03f, 0.04f);

            // Fear and insanity.
            table[HapticEvent.FearBeat] = new Envelope(0.50f, 0f,    0.02f, 0.05f, 0.10f);
            table[HapticEvent.InsanityBeat] = new Envelope(1.00f, 0f, 0.03f, 0.06f, 0.14f);
            table[HapticEvent.FearJolt] = new Envelope(0.85f, 0.55f, 0f, 0.06f, 0.20f);

            // Walkie-talkie.
            table[HapticEvent.WalkieKeyUp] = new Envelope(0f, 0.35f, 0f, 0.06f, 0f);
            table[HapticEvent.WalkieSquelch] = new Envelope(0f, 0.30f, 0f, 0.04f, 0f);
            table[HapticEvent.WalkiePtt] = new Envelope(0.10f, 0.40f, 0f, 0.02f, 0.03f);

            // Gyro aim toggle.
            table[HapticEvent.GyroToggle] = new Envelope(0f, 0.45f, 0f, 0.03f, 0.02f);
            return new HapticEventMap(table);
        }

        public Envelope Get(HapticEvent e)
        {
            Envelope env;
            // An event missing from the table yields default(Envelope) instead of an exception.
            if (!_table.TryGetValue(e, out env)) return default(Envelope);
            return env;
        }

        public void Set(HapticEvent e, Envelope env)
        {
            // Adds or replaces an entry; a replacement changes what later Get and ForDamage calls
            // return.
            _table[e] = env;
        }

        /// <summary>
        /// A live view of the dictionary keys: a Set that adds a key while this is being enumerated
        /// makes the enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerable<HapticEvent> Events { get { return _table.Keys; } }

        public static HapticCategory CategoryOf(HapticEvent e)
        {
            // Several events share a category by falling through. An event with no case throws
            // ArgumentOutOfRangeException rather than getting a default category.
            switch (e)
            {
                case HapticEvent.ShakeSmall:
                case HapticEvent.ShakeBig:
                case HapticEvent.ShakeLong:
                case HapticEvent.ShakeVeryStrong: return HapticCategory.CameraShake;
                case HapticEvent.Damage:
                case HapticEvent.FallDamage: return HapticCategory.Damage;
                case HapticEvent.Death: return HapticCategory.Death;
                case HapticEvent.CriticalInjury:
                case HapticEvent.HeartbeatLub:
                case HapticEvent.HeartbeatDub: return HapticCategory.Heartbeat;
                case HapticEvent.Landing:
                case HapticEvent.HardLanding: return HapticCategory.Landing;
                case HapticEvent.ShipDoorsOpen:
                case HapticEvent.ShipTakeoff:
                case HapticEvent.FiredAlarm:
                case HapticEvent.FiredAirlock: return HapticCategory.Ship;
                case HapticEvent.ShovelSwing:
                case HapticEvent.ShovelHit:
                case HapticEvent.KnifeHit:
                case HapticEvent.ShotgunFire: return HapticCategory.Items;
                case HapticEvent.JetpackIgnite: return HapticCategory.Jetpack;
                case HapticEvent.IgnitionStart:
                case HapticEvent.GearShift:
                case HapticEvent.TurboBoost:
                case HapticEvent.CarDestroyed: return HapticCategory.Cruiser;
                case HapticEvent.Footstep: return HapticCategory.Footsteps;
                case HapticEvent.FearBeat:
                case HapticEvent.FearJolt: return HapticCategory.Fear;
                case HapticEvent.InsanityBeat: return HapticCategory.Insanity;
                case HapticEvent.WalkieKeyUp:
                case HapticEvent.WalkieSquelch:
                case HapticEvent.WalkiePtt: return HapticCategory.Walkie;
                case HapticEvent.GyroToggle: return HapticCategory.Feedback;
                default: throw new ArgumentOutOfRangeException("e", e, null);
            }
        }

        /// <summary>Map a screen-shake kind to its event. False = unknown kind → ShakeSmall.</summary>
        public static bool TryMapShake(ShakeKind kind, out HapticEvent e)
        {
            switch (kind)
            {
                case ShakeKind.Small: e = HapticEvent.ShakeSmall; return true;
                case ShakeKind.Big: e = HapticEvent.ShakeBig; return true;
                case ShakeKind.Long: e = HapticEvent.ShakeLong; return true;
                case ShakeKind.VeryStrong: e = HapticEvent.ShakeVeryStrong; return true;
                // Unknown kinds still set e to ShakeSmall, so a caller can use it as a fallback
                // while the false result reports the miss.
                default: e = HapticEvent.ShakeSmall; return false;
            }
        }

        /// <summary>
        /// Damage/FallDamage envelope rescaled so its stronger motor peaks at
        /// <see cref="DamageScale"/> of the damage.
        /// </summary>
        public Envelope ForDamage(int damage, bool fallDamage)
        {
            // Reads one of two table entries, so a Set on Damage or FallDamage changes the shape
            // this returns.
            Envelope env = Get(fallDamage ? HapticEvent.FallDamage : HapticEvent.Damage);
            float scale = DamageScale(damage);
            // The factor is scale divided by the stronger of Low and High: with a max of 0.6 and
            // damage 30, scale is 0.675 and Scaled receives 0.675 / 0.6 = 1.125.
            float max = Math.Max(env.Low, env.High);
            // An envelope with both motor levels at or below zero is returned unscaled, which also
            // avoids dividing by zero.
            if (max <= 0f) return env;
            return env.Scaled(scale / max);
        }

        /// <summary>0 for no damage, else 0.35 + 0.65 * min(damage,60)/60, capped at 1.</summary>
        public static float DamageScale(int damage)
        {
            // Zero or negative damage maps to 0, so ForDamage then passes a factor of 0 to Scaled.
            if (damage <= 0) return 0f;
            // 60f makes this a float division: damage 30 gives 0.35 + 0.65 * 0.5 = 0.675, damage 1
            // gives about 0.361, and any damage of 60 or more gives 1.0.
            float v = 0.35f + 0.65f * (Math.Min(damage, 60) / 60f);
            return v > 1f ? 1f : v;
        }
    }
}
