using System;
using System.Collections.Generic;

namespace Lc.Common
{
    /// <summary>
    /// Features switched off at run time. A key is enabled until <see cref="Disable"/> turns it
    /// off for the rest of the session. Thread-safe.
    /// </summary>
    internal static class ReflectionGuard
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<string> Disabled = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsEnabled(string key)
        {
            lock (Gate)
            {
                return !Disabled.Contains(key);
            }
        }

        /// <summary>Switches <paramref name="key"/> off; only the first call logs its warning.</summary>
        internal static void Disable(string key, string reason)
        {
            lock (Gate)
            {
                if (!Disabled.Add(key)) return;
            }
            Log.Warn("[DualSenseHaptics] " + key + " disabled: " + reason);
        }

        /// <summary>
        /// Runs <paramref name="body"/> while the key is enabled; an exception disables the key.
        /// Either way the fallback stands in for the result.
        /// </summary>
        internal static T Run<T>(string key, Func<T> body, T fallback)
        {
            if (!IsEnabled(key)) return fallback;
            try
            {
                return body();
            }
            catch (Exception e)
            {
                Disable(key, e.GetType().Name + ": " + e.Message);
                return fallback;
            }
        }
    }
}
