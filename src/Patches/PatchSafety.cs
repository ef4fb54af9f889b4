using System;
using System.Collections.Generic;

namespace DualSenseHaptics.Patches;

/// <summary>
/// The policy every postfix must respect: the feel layer is an observer, so a bug in it can never break the
/// game. A patch is DISABLED through the registry after <see cref="MaxFailures"/> throws, and the first
/// exception of each patch is logged so real hardware tells us what was wrong.
/// </summary>
internal static class PatchSafety
{
    /// <summary>
    /// The 25th exception for a key disables that patch.
    /// </summary>
    internal const int MaxFailures = 25;

    private static readonly object Gate = new();

    /// <summary>
    /// Keys are compared ordinally, so two keys that differ only in case count separately.
    /// </summary>
    private static readonly Dictionary<string, int> Failures =
        new(StringComparer.Ordinal);

    /// <summary>
    /// True while the feature may run: the runner is up AND the registry still has it enabled.
    /// </summary>
    internal static bool Enabled(string key) =>
        HapticsRunner.Instance != null && Lc.Common.ReflectionGuard.IsEnabled(key);

    internal static void Fail(string key, Exception e)
    {
        int n;
        lock (Gate)
        {
            // For a new key, TryGetValue leaves n at 0, so the first failure is stored as 1.
            Failures.TryGetValue(key, out n);
            Failures[key] = ++n;
        }

        // Only the first exception is logged, which keeps a per-frame failure from flooding the
        // log.
        if (n == 1) Lc.Common.Log.Error($"[DualSenseHaptics] [{key}] threw (the game is unaffected): {e}");
        // Any failure at 25 or above calls Disable again; the count is never reset.
        if (n >= MaxFailures)
            Lc.Common.ReflectionGuard.Disable(key, $"{n} exceptions (first one logged above)");
    }
}
