using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lc.Common;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.LowLevel;

namespace DualSenseHaptics.Gyro
{
/// <summary>
/// Prefixes on the two DualSenseGamepadHID methods every DualSense report passes
/// through (MergeForward and PreProcessEvent). If either cannot be patched,
/// <see cref="ImuTap"/> falls back to InputSystem.onEvent. Never throws.
/// </summary>
internal static class ImuPatches
{
    internal const string PreProcessSuffix = ".PreProcessEvent";
    internal const string MergeForwardSuffix = ".MergeForward";

    internal static bool Installed { get; private set; }
    internal static bool PreProcessPatched { get; private set; }
    internal static bool MergeForwardPatched { get; private set; }

    /// <summary>True when the prefixes are incomplete and onEvent is used instead.</summary>
    internal static bool UsingOnEventFallback { get; private set; }

    /// <summary>Patch once (idempotent).</summary>
    internal static void Install(Harmony harmony)
    {
        // Installed is set before patching, so a failed patch is never retried in this session.
        if (Installed)
        {
            return;
        }
        Installed = true;

        PreProcessPatched = TryPatch(harmony, PreProcessSuffix, "BeforePreProcessEvent");
        MergeForwardPatched = TryPatch(harmony, MergeForwardSuffix, "BeforeMergeForward");

        // Both prefixes are needed for the prefix path; with only one, onEvent is used, and
        // ImuTap.OnEvent passes nothing while UsingOnEventFallback is false.
        if (PreProcessPatched && MergeForwardPatched)
        {
            Log.Info("[DualSenseHaptics] gyro: IMU tap installed (DualSenseGamepadHID MergeForward + PreProcessEvent prefixes)");
            return;
        }

        try
        {
            // The onEvent fallback is added only when a prefix is missing.
            InputSystem.onEvent += ImuTap.OnEvent;
            UsingOnEventFallback = true;
            Log.Warn("[DualSenseHaptics] gyro: IMU tap prefixes incomplete (PreProcessEvent="
                + PreProcessPatched + ", MergeForward=" + MergeForwardPatched
                + "); using the InputSystem.onEvent fallback (fewer samples, aim still works)");
        }
        catch (Exception e)
        {
            Log.Error("[DualSenseHaptics] gyro: no IMU source at all (onEvent subscription failed): " + e);
        }
    }

    /// <summary>The single method whose name ends with <paramref name="suffix"/>; null
    /// (with a Warn) when it does not exist or is ambiguous.</summary>
    internal static MethodInfo FindExplicit(string suffix)
    {
        var matches = new List<MethodInfo>();
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(DualSenseGamepadHID)))
        {
            // Matched by suffix with ordinal comparison so explicit interface implementations,
            // whose names carry the interface prefix, are still found.
            if (m.Name.EndsWith(suffix, StringComparison.Ordinal))
            {
                matches.Add(m);
            }
        }
        // Zero or several matches return null so an ambiguous name is never patched.
        if (matches.Count == 1)
        {
            return matches[0];
        }
        Log.Warn("[DualSenseHaptics] gyro: expected exactly one DualSenseGamepadHID method ending in '"
            + suffix + "', found " + matches.Count + " (Input System changed?)");
        return null;
    }

    private static bool TryPatch(Harmony harmony, string suffix, string prefixName)
    {
        try
        {
            var target = FindExplicit(suffix);
            if (target == null)
            {
                return false;
            }
            // The prefix is looked up by name; renaming BeforePreProcessEvent or
            // BeforeMergeForward silently disables that half of the tap.
            var prefix = typeof(ImuPatches).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static);
            if (prefix == null)
            {
                return false;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("[DualSenseHaptics] gyro: patching DualSenseGamepadHID" + suffix + " failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefix on PreProcessEvent. Must never throw (a prefix exception skips the original
    /// and breaks controller input).
    /// </summary>
    private static void BeforePreProcessEvent(DualSenseGamepadHID __instance, InputEventPtr __0)
    {
        // Exceptions are swallowed here as well as inside ImuTap so the original method always
        // runs.
        try
        {
            ImuTap.CaptureRaw(__instance, __0);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Prefix on MergeForward. Never throws.
    /// </summary>
    private static void BeforeMergeForward(DualSenseGamepadHID __instance, InputEventPtr __0)
    {
        try
        {
            ImuTap.CaptureRaw(__instance, __0);
        }
        catch (Exception)
        {
        }
    }
}
}
