using System;

namespace DualSenseHaptics.Core
{
    /// <summary>
    /// InputUtils binding paths ("&lt;Gamepad&gt;/rightTrigger", PathOverride text, possibly a
    /// bare path without the &lt;Device&gt; prefix) reduced to the trigger side.
    /// </summary>
    public static class BindingPaths
    {
        /// <summary>The trigger side a binding path points at, null when it is not a trigger.</summary>
        public static TriggerSide? TriggerSideOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Any Not-Bound marker anywhere in the path means unbound, whatever control follows
            // it.
            if (path.IndexOf("Not-Bound", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            int slash = path.LastIndexOf('/');
            // Only the last path segment is checked, so the device prefix is ignored. StartsWith
            // also accepts longer control names that begin with the trigger name.
            string control = slash >= 0 ? path.Substring(slash + 1) : path;
            if (control.StartsWith("rightTrigger", StringComparison.OrdinalIgnoreCase))
                return TriggerSide.Right;
            if (control.StartsWith("leftTrigger", StringComparison.OrdinalIgnoreCase))
                return TriggerSide.Left;
            return null;
        }
    }
}
