/*
 * Connects the shared Log to a BepInEx ManualLogSource by installing a sink that forwards each
 * message at the matching level.
 */
using BepInEx.Logging;

namespace Lc.Common
{
    /// <summary>
    /// Points <see cref="Log"/> at the plugin's BepInEx log source.
    /// </summary>
    internal static class LogBepInEx
    {
        internal static void Init(ManualLogSource source)
        {
            Log.SetSink((kind, text) =>
            {
                switch (kind)
                {
                    case LogKind.Debug: source.LogDebug(text); break;
                    case LogKind.Warning: source.LogWarning(text); break;
                    case LogKind.Error: source.LogError(text); break;
                    // Any kind other than Debug, Warning or Error is written as Info.
                    default: source.LogInfo(text); break;
                }
            });
        }
    }
}
