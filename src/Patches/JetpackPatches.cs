using DualSenseHaptics.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DualSenseHaptics.Patches;

/// <summary>
/// Jetpack: an ignition cue when activation begins, and a per-frame snapshot of thrust power and battery while
/// the local player holds it.
/// </summary>
[HarmonyPatch(typeof(JetpackItem))]
internal static class JetpackPatches
{
    private const string ActivateKey = "Haptics.ActivateJetpack";
    private const string UpdateKey = "Haptics.JetpackItem.Update";

    [HarmonyPatch(nameof(JetpackItem.ActivateJetpack))]
    [HarmonyPostfix]
    private static void AfterActivateJetpack(JetpackItem __instance, bool ___jetpackBroken)
    {
        // Activating a broken jetpack never gives the ignition cue.
        if (___jetpackBroken || !PatchSafety.Enabled(ActivateKey)) return;

        try
        {
            // flight-start cue
            if (GameStateReader.IsLocal(__instance.playerHeldBy)) Haptics.Fire(HapticEvent.JetpackIgnite);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(ActivateKey, e);
        }
    }

    /// <remarks>
    /// Postfix so the charge is read after the game's own drain; nothing is published unless the local player
    /// holds the pack.
    /// </remarks>
    [HarmonyPatch(nameof(JetpackItem.Update))]
    [HarmonyPostfix]
    private static void AfterUpdate(
        JetpackItem __instance,
        bool ___jetpackActivated,
        float ___jetpackPower,
        bool ___jetpackBroken)
    {
        if (!PatchSafety.Enabled(UpdateKey)) return;

        try
        {
            // Only the local holder writes the snapshot; packs held by others or lying on the
            // floor leave it untouched.
            if (!GameStateReader.IsLocal(__instance.playerHeldBy)) return;

            var battery = __instance.insertedBattery;
            Snapshots.Jetpack = new JetpackInputs
            {
                Held = true,
                Active = ___jetpackActivated,
                Broken = ___jetpackBroken,
                Power01 = JetpackInputs.NormalizePower(___jetpackPower),
                RawPower = ___jetpackPower,
                Battery01 = battery != null ? Mathf.Clamp01(battery.charge) : 1f,
            };
            // The source object is stored so readers can tell which pack wrote the snapshot.
            Snapshots.JetpackSource = __instance;
            Snapshots.JetpackTime = UnityEngine.Time.unscaledTime;
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(UpdateKey, e);
        }
    }
}
