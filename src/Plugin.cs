/*
 * Reads the plugin's settings, creates two Harmony instances and hands the config and the gyro
 * instance to HapticsRunner, then applies every Harmony patch class in this assembly. Plugin.Awake
 * runs these steps in a fixed order. If building the config, the Harmony objects or the runner
 * throws, it logs the error and returns before any class is patched, so nothing is hooked.
 * PluginConfig binds all BepInEx entries in its constructor and runs a one-time default migration.
 * It raises Changed whenever the config file reports a change, and ToSettings turns the current
 * entry values into a fresh HapticsSettings snapshot.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using DualSenseHaptics.Core;
using DualSenseHaptics.Gyro;
using HarmonyLib;
using Lc.Common;

namespace DualSenseHaptics
{
    /// <summary>
    /// Both BepInDependency entries are soft: the plugin still loads without InputUtils or
    /// LethalConfig, and BepInEx only uses them to load this plugin after those mods when they are
    /// installed.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(GyroButtonsFactory.InputUtilsGuid,
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ainavt.lc.lethalconfig",
        BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Second harmony id for the optional gyro patches.
        /// </summary>
        internal const string GyroHarmonyId = "dev.valronex.DualSenseHaptics.gyro";

        /// <summary>
        /// The main instance holds every patch class except GyroLookPatch.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// The gyro instance holds GyroLookPatch, and it is also given to HapticsRunner.Create.
        /// </summary>
        private Harmony _gyroHarmony;

        /// <summary>
        /// The order matters here: logging, then config, then the Harmony instances and the runner,
        /// then patching. Patching only happens once everything before it has succeeded.
        /// </summary>
        private void Awake()
        {
            // This runs outside the try, before anything that could fail.
            LogBepInEx.Init(Logger);
            // This is declared outside the try because PatchClasses needs it after the try block
            // ends.
            PluginConfig cfg;
            try
            {
                cfg = new PluginConfig(Config);
                // The debug flag is read once here, straight after binding, so every later startup
                // message already honours it.
                Log.DebugEnabled = cfg.DebugLog.Value;
                _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
                _gyroHarmony = new Harmony(GyroHarmonyId);
                // The runner gets the gyro Harmony instance. The main instance stays with the
                // plugin and is only used by PatchClasses.
                HapticsRunner.Create(cfg, _gyroHarmony);
            }
            catch (Exception e)
            {
                Log.Error("DualSenseHaptics could not start, plugin disabled: " + e);
                // Returning here skips PatchClasses, so a startup failure leaves the game
                // completely unpatched.
                return;
            }
            // This only runs if the whole try block succeeded, so cfg is always assigned here.
            PatchClasses(cfg, _harmony, _gyroHarmony);
            Log.Info(MyPluginInfo.PLUGIN_NAME + " " + MyPluginInfo.PLUGIN_VERSION
                + " loaded (backend chosen when a gamepad is seen)");
        }

        /// <summary>
        /// Patch the annotated classes into their owning harmony instance. Core hooks go
        /// into the main instance, and the gyro patches into their own (GyroHarmonyId),
        /// so a failure of one side never costs the other its hooks.
        /// </summary>
        private static void PatchClasses(PluginConfig cfg, Harmony main, Harmony gyro)
        {
            // If the type scan fails, no class is patched into either Harmony instance.
            Type[] types;
            try
            {
                types = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly);
            }
            catch (Exception e)
            {
                Log.Error("Harmony patching failed, game-event haptics disabled (lightbar/"
                    + "menus still work): " + e);
                return;
            }
            // This counts the classes whose Patch call threw, and is reported once after the loop.
            int failed = 0;
            foreach (Type t in types)
            {
                // Only types that carry HarmonyPatch directly are considered, because inherit is
                // false. Every other type in the assembly is skipped.
                if (!Attribute.IsDefined(t, typeof(HarmonyPatch), false)) continue;
                // GyroLookPatch is the only class routed to the gyro instance. Every other
                // annotated class goes to the main one.
                bool gyroSide = t == typeof(Gyro.GyroLookPatch);
                // PatchLookInput is read only here at startup, so changing it later has no effect
                // on whether the look hook is installed.
                if (gyroSide && !cfg.Gyro.PatchLookInput.Value)
                {
                    Log.Info("[DualSenseHaptics] gyro: [Gyro] PatchLookInput = false, look hook not installed");
                    continue;
                }
                // Each class is patched into exactly one of the two instances, chosen by the
                // gyroSide test above.
                Harmony h = gyroSide ? gyro : main;
                try
                {
                    // Each class is patched on its own inside its own try. If one class throws,
                    // only its hooks are missing, and the loop carries on with the remaining
                    // types.
                    h.CreateClassProcessor(t).Patch();
                }
                catch (Exception e)
                {
                    failed++;
                    Log.Error("[DualSenseHaptics] Harmony patching " + t.Name
                        + " failed; its hooks are off, the rest work: " + e);
                }
            }
            // A single summary warning is logged, and only when at least one class failed.
            if (failed > 0)
                Log.Warn("[DualSenseHaptics] " + failed + " patch class(es) failed (see above)");
        }
    }

    /// <summary>The plugin's BepInEx config entries.</summary>
    internal sealed class PluginConfig
    {
        /// <summary>
        /// The file reference is kept so that MarkHintShown can save it explicitly.
        /// </summary>
        private readonly ConfigFile _file;

        internal PluginConfig(ConfigFile file)
        {
            _file = file;
            // Bind returns the stored value when the entry exists in the file, and otherwise
            // creates it with the default shown.
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. Off = motors stop, triggers released, lightbar left alone.");
            // ToSettings reads this entry only to test it against Off. A value of Off turns
            // HapticsSettings.Enabled false even when the master switch is on.
            Backend = file.Bind("General", "Backend", BackendMode.Auto,
                "Auto: DualSense raw HID (rumble + adaptive triggers + lightbar) when the game sees "
                + "the real pad (Steam Input off), otherwise rumble only through the generic gamepad "
                + "API (XInput / Steam Input / other pads). FallbackOnly: never write HID reports. "
                + "Off: do nothing. A DualSense that gets the fallback (FallbackOnly, Bluetooth with "
                + "[Bluetooth] Enabled = false, or an unrecognised HID report layout) can go dark: "
                + "Unity's own rumble command also sets the lightbar, to black when nothing set a "
                + "colour. If a DualSense is connected but you play with an Xbox pad, use FallbackOnly "
                + "(Auto keeps driving the DualSense, because Steam Input and DS4Windows mirror it as "
                + "a virtual Xbox pad).");

            // AcceptableValueRange limits the entry to 0 to 1. The same pattern bounds the other
            // float sliders below.
            Intensity = file.Bind("General", "Rumble intensity", 0.8f,
                new ConfigDescription("Global rumble strength.", new AcceptableValueRange<float>(0f, 1f)));
            // This only sets the initial value of Log.DebugEnabled in Awake. Nothing in this file
            // updates it later.
            DebugLog = file.Bind("General", "Debug log", false,
                "Extra log lines (backend decisions, send failures, and a 'tune:' line once a "
                + "second while driving or holding a jetpack).");

            // ----- rumble categories -----
            RumbleCameraShake = file.Bind("Rumble", "Camera shake", true,
                "Rumble whenever the game shakes the camera (mines, shotgun, Old Birds, worm, ship travel, lever...).");
            RumbleDamage = file.Bind("Rumble", "Damage", true,
                "Pulse scaled by damage; fall and impact damage is a heavy thud.");
            RumbleDeath = file.Bind("Rumble", "Death", true, "Long pulse when you die.");
            RumbleHeartbeat = file.Bind("Rumble", "Heartbeat", true, "Heartbeat while critically injured.");
            RumbleLanding = file.Bind("Rumble", "Landing", true, "Thump on hard landings.");
            RumbleShip = file.Bind("Rumble", "Ship", true, "Ship landing, take-off and the firing sequence.");
            RumbleItems = file.Bind("Rumble", "Items", true, "Shovel / knife swings and hits, shotgun recoil.");
            RumbleJetpack = file.Bind("Rumble", "Jetpack", true, "Continuous rumble proportional to jetpack thrust.");
            RumbleCruiser = file.Bind("Rumble", "Cruiser", true, "Engine rumble, ignition, gear shifts, turbo, destruction.");
            RumbleFootsteps = file.Bind("Rumble", "Footsteps", false, "Very light tick on every footstep.");
            RumbleFear = file.Bind("Rumble", "Fear", true,
                "Heartbeat in step with the game's own fear heartbeat sound (enemies, scares; also "
                + "drunkenness and poison). Takes over from the critical-injury heartbeat (one "
                + "heartbeat, never two), 1.2x stronger while critically injured.");
            RumbleFearJolt = file.Bind("Rumble", "Fear jolt", false,
                "Sharp thud when your fear level jumps (a scare). Needs 'Fear'.");
            RumbleInsanity = file.Bind("Rumble", "Insanity", false,
                "Faint slow heartbeat on the heavy motor when you have been alone inside the "
                + "facility for a while (insanity >= 60%).");
            RumbleWalkie = file.Bind("Rumble", "Walkie", true,
                "Walkie-talkie: crackle when someone keys up, squelch when they stop, click on your "
                + "own push-to-talk.");
            RumbleWalkieStatic = file.Bind("Rumble", "Walkie static", true,
                "Faint random static while you hear someone on your walkie. Needs 'Walkie'.");
            WalkieStaticStrength = file.Bind("Rumble", "Walkie static strength", 0.5f,
                new ConfigDescription("0.5 = default level, 1 = twice as strong.",
                    new AcceptableValueRange<float>(0f, 1f)));
            StaticFollowsVoice = file.Bind("Rumble", "Static follows voice", false,
                "Modulate the walkie static by the speaker's voice volume (the voice level range is "
                + "UNVERIFIED, hence off by default).");
            RumbleEarsRinging = file.Bind("Rumble", "Ears ringing", true,
                "High-frequency buzz that fades with the ringing ears (stun grenade, shotgun, Butler...).");
            GhostGirlHeartbeat = file.Bind("Rumble", "Ghost girl heartbeat", true,
                "When the ghost girl stares at you (you are the haunted player), her heartbeat music "
                + "drives the fear heartbeat. Needs 'Fear'.");
            // This is copied into HapticsSettings.RumbleMode by ToSettings.
            RumbleFlags = file.Bind("Rumble", "Rumble report flags", RumbleFlagMode.Classic,
                "HID mode only. Classic = the flags Unity itself uses. V2 = 'compatible vibration 2' "
                + "(Linux driver uses it for firmware >= 2.21). Switch to V2 only if rumble does "
                + "nothing in HID mode.");

            // ----- adaptive triggers -----
            TriggersEnabled = file.Bind("Adaptive triggers", "Enabled", true,
                "Adaptive trigger effects (HID mode only). Triggers are always released on death, menus, quit.");
            TriggerStrength = file.Bind("Adaptive triggers", "Strength", 1f,
                new ConfigDescription("Scales every trigger effect.", new AcceptableValueRange<float>(0f, 1f)));
            // The value is passed through as a CruiserTriggerMode. Auto, On and Off are resolved
            // by CruiserTriggerPolicy.Decide.
            CruiserTriggers = file.Bind("Adaptive triggers", "Cruiser triggers", CruiserTriggerMode.Auto,
                "Gas = resistance rising with RPM (idle buzz while standing), brake = resistance from "
                + "mid travel (+ vibration when braking hard). This mod never changes how the Cruiser "
                + "is driven: BetterVehicleControls binds Gas/Brake to R2/L2 by default (vanilla has "
                + "no trigger driving; L2 is Sprint). Auto = on only when BetterVehicleControls is "
                + "loaded and its Gas or Brake is bound to a trigger, following your InputUtils rebinds.");
            JetpackTrigger = file.Bind("Adaptive triggers", "Jetpack", true,
                "Use-item trigger vibrates with jetpack thrust while a jetpack is held.");
            MeleeTrigger = file.Bind("Adaptive triggers", "Melee", true,
                "Use-item trigger gets a 'click' while a shovel or knife is held.");

            // ----- lightbar -----
            LightbarMode = file.Bind("Lightbar", "Mode", Core.LightbarMode.Health,
                "Off = untouched. Health = green to red with your health (red pulse when critically "
                + "injured, fades out on death). CruiserHp = Cruiser health while in it, else Health. "
                + "Static = the colour below.");
            // This is stored as free text and only parsed in ToSettings, so an invalid value is
            // accepted here and handled there.
            StaticColor = file.Bind("Lightbar", "Static colour", "#0050FF",
                "Static mode / main menu colour: #RRGGBB or R,G,B.");
            LightbarBrightness = file.Bind("Lightbar", "Brightness", 1f,
                new ConfigDescription("Multiplies the lightbar colour.", new AcceptableValueRange<float>(0f, 1f)));
            CriticalPulse = file.Bind("Lightbar", "Critical pulse", true,
                "Pulse red while critically injured.");
            JetpackBatteryLight = file.Bind("Lightbar", "Jetpack battery", true,
                "Show the held jetpack's battery (blue = full, red = empty).");
            MicLedOnTransmit = file.Bind("Lightbar", "Mic LED on walkie transmit", true,
                "HID mode: the mic mute LED (under the touchpad) is on while you speak into a walkie, off otherwise.");

            // ----- bluetooth -----
            BluetoothEnabled = file.Bind("Bluetooth", "Enabled", true,
                "Drive a Bluetooth DualSense with our own 0x31 reports (CRC32). UNVERIFIED under "
                + "Proton/Wine: turn off if it misbehaves.");
            // The range is 0 to 5 seconds, and the description says 0 turns the keepalive off.
            BluetoothKeepalive = file.Bind("Bluetooth", "Keepalive seconds", 1f,
                new ConfigDescription("Resend the full state this often over Bluetooth even without "
                    + "changes (0 = never).", new AcceptableValueRange<float>(0f, 5f)));
            BluetoothLayout = file.Bind("Bluetooth", "Report layout", BtLayout.Kernel,
                "Kernel = [31][seq][10][data] (Linux hid-playstation, default). Compact = "
                + "[31][02][data] (pydualsense/SDL). Try Compact if nothing happens over Bluetooth "
                + "(test with tools/hidtest/ds_report.py --bt-layout).");

            // ----- hints -----
            ShowSteamInputHint = file.Bind("Hints", "Show Steam Input hint", true,
                "Show the 'disable Steam Input' tip once when Steam Input is detected (Steam's "
                + "virtual pad, or a DualSense mirrored as an Xbox pad). Turned off automatically "
                + "after it was shown.");

            // The range allows only 1 or 2, and the default is 1. A new config file therefore also
            // starts at 1 and goes through the migration below once.
            ConfigVersion = file.Bind("General", "Config version", 1,
                new ConfigDescription("Internal marker for default migrations; leave it alone.",
                    new AcceptableValueRange<int>(1, 2)));
            // This migration has to run after RumbleFear and RumbleInsanity are bound. For
            // example, an old file with Fear=false and Insanity=true ends up with Fear=true and
            // Insanity=false. A fresh file already has those defaults, so only the version
            // changes. Once the version is 2 this block never runs again.
            if (ConfigVersion.Value < 2)
            {
                if (!RumbleFear.Value) RumbleFear.Value = true;       // fear is now on-by-default fun
                // This forces Insanity back to its default of off. Like the line above, it only
                // writes the entry when the value actually differs.
                if (RumbleInsanity.Value) RumbleInsanity.Value = false;
                // This runs before the SettingChanged handler below is attached, so the migration
                // writes never raise Changed.
                ConfigVersion.Value = 2;
            }

            // ----- gyro aim -----
            Gyro = new GyroConfig(file);

            // Forward every setting change to Changed.
            file.SettingChanged += delegate
            {
                // Any exception from a Changed subscriber is caught and logged, so it does not
                // escape into ConfigFile's event.
                try { Changed?.Invoke(); }
                catch (Exception e) { Log.Error("config change handler: " + e); }
            };
        }

        /// <summary>
        /// All entries are get-only and assigned once in the constructor. Callers change a setting
        /// through the entry's Value, not by replacing the entry.
        /// </summary>
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<BackendMode> Backend { get; }
        internal ConfigEntry<float> Intensity { get; }
        internal ConfigEntry<bool> DebugLog { get; }
        /// <summary>
        /// Only the migration in the constructor reads this entry.
        /// </summary>
        internal ConfigEntry<int> ConfigVersion { get; }

        internal ConfigEntry<bool> RumbleCameraShake { get; }
        internal ConfigEntry<bool> RumbleDamage { get; }
        internal ConfigEntry<bool> RumbleDeath { get; }
        internal ConfigEntry<bool> RumbleHeartbeat { get; }
        internal ConfigEntry<bool> RumbleLanding { get; }
        internal ConfigEntry<bool> RumbleShip { get; }
        internal ConfigEntry<bool> RumbleItems { get; }
        internal ConfigEntry<bool> RumbleJetpack { get; }
        internal ConfigEntry<bool> RumbleCruiser { get; }
        internal ConfigEntry<bool> RumbleFootsteps { get; }
        internal ConfigEntry<RumbleFlagMode> RumbleFlags { get; }
        internal ConfigEntry<bool> RumbleFear { get; }
        internal ConfigEntry<bool> RumbleFearJolt { get; }
        internal ConfigEntry<bool> RumbleInsanity { get; }
        internal ConfigEntry<bool> RumbleWalkie { get; }
        internal ConfigEntry<bool> RumbleWalkieStatic { get; }
        internal ConfigEntry<float> WalkieStaticStrength { get; }
        internal ConfigEntry<bool> StaticFollowsVoice { get; }
        internal ConfigEntry<bool> RumbleEarsRinging { get; }
        internal ConfigEntry<bool> GhostGirlHeartbeat { get; }
        internal ConfigEntry<bool> MicLedOnTransmit { get; }

        internal ConfigEntry<bool> TriggersEnabled { get; }
        internal ConfigEntry<float> TriggerStrength { get; }
        internal ConfigEntry<CruiserTriggerMode> CruiserTriggers { get; }
        internal ConfigEntry<bool> JetpackTrigger { get; }
        internal ConfigEntry<bool> MeleeTrigger { get; }

        internal ConfigEntry<LightbarMode> LightbarMode { get; }
        internal ConfigEntry<string> StaticColor { get; }
        internal ConfigEntry<float> LightbarBrightness { get; }
        internal ConfigEntry<bool> CriticalPulse { get; }
        internal ConfigEntry<bool> JetpackBatteryLight { get; }

        internal ConfigEntry<bool> BluetoothEnabled { get; }
        internal ConfigEntry<float> BluetoothKeepalive { get; }
        internal ConfigEntry<BtLayout> BluetoothLayout { get; }

        internal ConfigEntry<bool> ShowSteamInputHint { get; }

        /// <summary>The [Gyro] section entries (aim-with-the-gyro bridge).</summary>
        internal GyroConfig Gyro { get; }

        /// <summary>
        /// This is raised for any setting change in the file, with no indication of which entry
        /// changed. Subscribers have to re-read what they need, for example by calling ToSettings
        /// again.
        /// </summary>
        internal event Action Changed;

        /// <summary>
        /// Each call builds a new HapticsSettings from the current entry values. useItemSide comes
        /// from the caller and is not stored in the config. For example, Enabled=true with
        /// Backend=FallbackOnly gives Enabled=true, but Enabled=true with Backend=Off gives false.
        /// </summary>
        internal HapticsSettings ToSettings(TriggerSide useItemSide)
        {
            // Most fields are plain copies. The exception is GyroLedIndicator, which comes from
            // the Gyro section rather than Lightbar.
            HapticsSettings s = new HapticsSettings
            {
                Enabled = Enabled.Value && Backend.Value != BackendMode.Off,
                Intensity = Intensity.Value,
                RumbleMode = RumbleFlags.Value,

                TriggersEnabled = TriggersEnabled.Value,
                TriggerStrength = TriggerStrength.Value,
                MeleeTrigger = MeleeTrigger.Value,
                JetpackTrigger = JetpackTrigger.Value,
                UseItemSide = useItemSide,

                Lightbar = LightbarMode.Value,
                LightbarBrightness = LightbarBrightness.Value,
                CriticalPulse = CriticalPulse.Value,
                JetpackBatteryLight = JetpackBatteryLight.Value,
                FearJolt = RumbleFearJolt.Value,
                WalkieStatic = RumbleWalkieStatic.Value,
                WalkieStaticStrength = WalkieStaticStrength.Value,
                StaticFollowsVoice = StaticFollowsVoice.Value,
                MicLedOnTransmit = MicLedOnTransmit.Value,
                GhostGirlHeartbeat = GhostGirlHeartbeat.Value,
                GyroLedIndicator = Gyro.LedIndicator.Value
            };
            // If parsing fails, s.StaticColor keeps whatever HapticsSettings initialised it to.
            // The warning names that value, and it goes through WarnOnce under the key
            // "cfg.StaticColor".
            Rgb rgb;
            if (Rgb.TryParse(StaticColor.Value, out rgb))
                s.StaticColor = rgb;
            else
                Log.WarnOnce("cfg.StaticColor", "Lightbar 'Static colour' '" + StaticColor.Value
                    + "' is not #RRGGBB or R,G,B; using " + s.StaticColor.ToString());

            // Each rumble category is switched on or off from its own entry.
            s.SetCategory(HapticCategory.CameraShake, RumbleCameraShake.Value);
            s.SetCategory(HapticCategory.Damage, RumbleDamage.Value);
            s.SetCategory(HapticCategory.Death, RumbleDeath.Value);
            s.SetCategory(HapticCategory.Heartbeat, RumbleHeartbeat.Value);
            s.SetCategory(HapticCategory.Landing, RumbleLanding.Value);
            s.SetCategory(HapticCategory.Ship, RumbleShip.Value);
            s.SetCategory(HapticCategory.Items, RumbleItems.Value);
            s.SetCategory(HapticCategory.Jetpack, RumbleJetpack.Value);
            s.SetCategory(HapticCategory.Cruiser, RumbleCruiser.Value);
            s.SetCategory(HapticCategory.Footsteps, RumbleFootsteps.Value);
            // Fear and Heartbeat are set as separate categories here. Any interplay between them
            // happens wherever the settings are consumed, not in this method.
            s.SetCategory(HapticCategory.Fear, RumbleFear.Value);
            s.SetCategory(HapticCategory.Insanity, RumbleInsanity.Value);
            s.SetCategory(HapticCategory.Walkie, RumbleWalkie.Value);
            s.SetCategory(HapticCategory.Ears, RumbleEarsRinging.Value);
            // The Feedback category is taken from the gyro ToggleRumbleTick entry, not from any
            // entry in the Rumble section.
            s.SetCategory(HapticCategory.Feedback, Gyro.ToggleRumbleTick.Value);
            return s;
        }

        /// <summary>Hide the Steam Input hint after it was shown and save the config.</summary>
        internal void MarkHintShown()
        {
            // Setting Value on a bound entry raises the file's SettingChanged when the value
            // changes, so this also fires Changed.
            ShowSteamInputHint.Value = false;
            // This saves right away so that a later session starts with the hint off. If the save
            // fails, only a warning is logged, and the value stays false for the current session.
            try { _file.Save(); }
            catch (Exception e) { Log.Warn("could not save config: " + e.Message); }
        }
    }
}
