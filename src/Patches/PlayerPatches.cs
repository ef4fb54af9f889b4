using DualSenseHaptics.Core;
using GameNetcodeStuff;
using HarmonyLib;

namespace DualSenseHaptics.Patches;

/// <summary>
/// Local-player cues: take-hit, death, critical injury, landings, footsteps. The game calls these methods on
/// every client, so every handler gates on <see cref="GameStateReader.IsLocal"/>.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    private const string DamageKey = "Haptics.DamagePlayer";
    private const string KillKey = "Haptics.KillPlayer";
    private const string CriticalKey = "Haptics.MakeCriticallyInjured";
    private const string LandKey = "Haptics.PlayerHitGroundEffects";
    private const string StepKey = "Haptics.PlayFootstepLocal";

    /// <remarks>
    /// The vanilla early-return paths (invincible, already dead, dev damage prevention) must not produce a cue,
    /// so the health delta is the only authoritative answer: read it BEFORE the call and compare after.
    /// </remarks>
    [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer))]
    [HarmonyPrefix]
    private static void BeforeDamagePlayer(PlayerControllerB __instance, out int __state)
    {
        // A value of -1 tells the postfix to do nothing, which covers a disabled patch, a remote
        // player, an already-dead player and a prefix that threw.
        __state = -1;
        if (!PatchSafety.Enabled(DamageKey)) return;

        try
        {
            if (GameStateReader.IsLocal(__instance) && !__instance.isPlayerDead) __state = __instance.health;
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(DamageKey, e);
        }
    }

    [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer))]
    [HarmonyPostfix]
    private static void AfterDamagePlayer(
        PlayerControllerB __instance,
        int damageNumber,
        CauseOfDeath causeOfDeath,
        bool fallDamage,
        int __state)
    {
        // A health value of 0 is still valid here, so only negative values skip.
        if (__state < 0 || !PatchSafety.Enabled(DamageKey)) return;

        try
        {
            if (__instance.isPlayerDead) return;       // the lethal branch fires the death cue instead
            // Health equal to or above the value before the call means the game returned early
            // without dealing damage.
            if (__instance.health >= __state) return;  // the game's early return (invincible / prevented)

            // Fall damage and gravity deaths are both passed to Damage as a fall.
            Haptics.Damage(damageNumber, fallDamage || causeOfDeath == CauseOfDeath.Gravity);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(DamageKey, e);
        }
    }

    /// <remarks>
    /// The local death cue fires only when the player was alive before the call and is dead after it.
    /// </remarks>
    [HarmonyPatch(nameof(PlayerControllerB.KillPlayer))]
    [HarmonyPrefix]
    private static void BeforeKillPlayer(PlayerControllerB __instance, out bool __state)
    {
        __state = false;
        if (!PatchSafety.Enabled(KillKey)) return;

        try
        {
            // Being alive before the call is captured here, so a KillPlayer call on a player who
            // is already dead gives no second death cue.
            __state = GameStateReader.IsLocal(__instance) && !__instance.isPlayerDead;
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(KillKey, e);
        }
    }

    [HarmonyPatch(nameof(PlayerControllerB.KillPlayer))]
    [HarmonyPostfix]
    private static void AfterKillPlayer(PlayerControllerB __instance, bool __state)
    {
        if (!__state || !PatchSafety.Enabled(KillKey)) return;

        try
        {
            // After the call the player must really be dead; a kill the game blocked gives no cue.
            if (__instance.isPlayerDead) Haptics.LocalDeath();
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(KillKey, e);
        }
    }

    /// <remarks>A one-shot alarm.</remarks>
    [HarmonyPatch(nameof(PlayerControllerB.MakeCriticallyInjured))]
    [HarmonyPostfix]
    private static void AfterMakeCriticallyInjured(PlayerControllerB __instance, bool enable)
    {
        // Clearing the injury with enable set to false never gives a cue.
        if (!enable || !PatchSafety.Enabled(CriticalKey)) return;

        try
        {
            if (GameStateReader.IsLocal(__instance) && !__instance.isPlayerDead)
            {
                Haptics.Fire(HapticEvent.CriticalInjury);
            }
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(CriticalKey, e);
        }
    }

    /// <remarks>
    /// Two landing tiers from the fall value: below -16 a hard landing, below -9 a normal one.
    /// </remarks>
    [HarmonyPatch(nameof(PlayerControllerB.PlayerHitGroundEffects))]
    [HarmonyPostfix]
    private static void AfterPlayerHitGroundEffects(PlayerControllerB __instance)
    {
        if (!PatchSafety.Enabled(LandKey)) return;

        try
        {
            if (!GameStateReader.IsLocal(__instance) || __instance.isPlayerDead) return;

            var fall = __instance.fallValue;
            // Fall values are negative. Example: -20 gives a hard landing, -12 a normal landing,
            // and -5 nothing at all.
            if (fall < -16f)
            {
                Haptics.Fire(HapticEvent.HardLanding);
            }
            else if (fall < -9f)
            {
                Haptics.Fire(HapticEvent.Landing);
            }
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(LandKey, e);
        }
    }

    /// <remarks>
    /// The footsteps category toggle is checked here before the engine fires the step.
    /// </remarks>
    [HarmonyPatch(nameof(PlayerControllerB.PlayFootstepLocal))]
    [HarmonyPostfix]
    private static void AfterPlayFootstepLocal(PlayerControllerB __instance)
    {
        if (!PatchSafety.Enabled(StepKey)) return;

        try
        {
            var engine = Haptics.Engine;
            // Checking the category first skips the locality check on every footstep when
            // footsteps are switched off.
            if (engine == null || !engine.Settings.IsEnabled(HapticCategory.Footsteps))
            {
                return;
            }

            if (GameStateReader.IsLocal(__instance)) engine.Fire(HapticEvent.Footstep);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(StepKey, e);
        }
    }
}
