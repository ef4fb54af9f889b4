using System;
using System.Collections.Generic;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>
    /// Where an IL hook lands. An anchor matching twice means the method's
    /// shape moved and the hook must not be written.
    /// </summary>
    public static class LookHookPlan
    {
        /// <summary>Index just past the single anchor, or -1.</summary>
        public static int InsertIndex<T>(IReadOnlyList<T> code, Func<T, bool> isAnchor, out int anchors)
        {
            if (code == null) throw new ArgumentNullException("code");
            if (isAnchor == null) throw new ArgumentNullException("isAnchor");

            anchors = 0;
            var at = -1;
            for (int i = 0; i < code.Count; i++)
                if (isAnchor(code[i]))
                {
                    anchors++;
                    at = i;
                }
            // Both zero anchors and several anchors refuse the hook.
            return anchors == 1 ? at + 1 : -1;
        }

        public static bool Insert<T>(List<T> code, Func<T, bool> isAnchor, IEnumerable<T> hook, out int anchors)
        {
            var at = InsertIndex(code, isAnchor, out anchors);
            if (at < 0) return false;
            // The hook goes in after the anchor, so it runs once the anchor instruction is done.
            code.InsertRange(at, hook);
            return true;
        }
    }
}
