using System;
using System.Collections.Generic;

namespace Lc.Common
{
    /// <summary>
    /// The plugin's log. Lines go to the sink that <see cref="LogBepInEx.Init"/> sets; before
    /// that they are dropped.
    /// </summary>
    internal static class Log
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Keys already seen by <see cref="WarnOnce"/>, <see cref="ErrorOnce"/> and
        /// <see cref="MarkOnce"/>; ordinal, so keys differing only in case count separately.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

        private static Action<LogKind, string> _sink;

        internal static bool DebugEnabled { get; set; }

        internal static void SetSink(Action<LogKind, string> sink)
        {
            _sink = sink;
        }

        internal static void Info(string text) => Write(LogKind.Info, text);

        internal static void Warn(string text) => Write(LogKind.Warning, text);

        internal static void Error(string text) => Write(LogKind.Error, text);

        internal static void WarnOnce(string key, string text)
        {
            if (MarkOnce(key)) Warn(text);
        }

        internal static void ErrorOnce(string key, string text)
        {
            if (MarkOnce(key)) Error(text);
        }

        /// <summary>True the first time <paramref name="key"/> is seen, false after that.</summary>
        internal static bool MarkOnce(string key)
        {
            lock (Gate)
            {
                return Seen.Add(key);
            }
        }

        private static void Write(LogKind kind, string text)
        {
            _sink?.Invoke(kind, text);
        }
    }
}
