using System;
using DualSenseHaptics.Core;
using Lc.Common;
using UnityEngine.InputSystem;

namespace DualSenseHaptics;

// Reads binding paths to learn two things: which physical trigger LC's
// item-use input is wired to, and which physical triggers
// BetterVehicleControls reserved for its boost and brake. Both are read from
// the game's active input bindings.
static class BindingProbe
{
    const string Feature = nameof(BindingProbe);

    // The physical trigger under LC's ActivateItem input. LC's settings can
    // rebind ActivateItem, so the binding is read at game entry rather than
    // assumed.
    internal static TriggerSide UseItemSide()
    {
        try
        {
            var settings = IngamePlayerSettings.Instance;
            var input = settings != null ? settings.playerInput : null;
            var action = input != null && input.actions != null
                ? input.actions.FindAction("ActivateItem") : null;
            // Without a readable ActivateItem action the item effects fall back to the right
            // trigger, the same side used when no gamepad binding names a trigger.
            if (action == null) return TriggerSide.Right;
            foreach (var b in action.bindings)
            {
                // Composite bindings carry no path of their own; their parts follow as separate
                // bindings and are checked there.
                if (b.isComposite) continue;
                var side = BindingPaths.TriggerSideOf(b.effectivePath);
                // Only gamepad paths count, so a keyboard or mouse binding listed first cannot
                // decide the side. The first matching binding wins.
                if (side != null && IsGamepadPath(b.effectivePath)) return side.Value;
            }
        }
        catch (Exception e)
        {
            Log.WarnOnce("BindingProbe.useitem", "[DualSenseHaptics] could not read the ActivateItem binding (" + e.Message + "); item trigger effects go to R2");
        }
        return TriggerSide.Right;
    }

    // BetterVehicleControls keeps its boost, brake and pedals in its own action
    // maps, so the enabled actions of those maps show which trigger paths it
    // uses. An uninstalled mod yields no actions.
    internal static PedalBindings? BvcPedals()
    {
        try
        {
            var actions = new System.Collections.Generic.List<(string map, string action, string path)>();
            foreach (var a in InputSystem.ListEnabledActions())
            {
                var map = a.actionMap?.name;
                // Only action maps whose name starts with the BetterVehicleControls id are read,
                // case-insensitively; every other enabled action is skipped.
                if (map == null || !map.StartsWith(CruiserTriggerPolicy.BvcActionMapPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var b in a.bindings)
                    if (!b.isComposite)
                        actions.Add((map, a.name, b.effectivePath));
            }
            // An empty list still goes to Scan, so an installed mod with nothing enabled yet gives
            // whatever Scan returns for no actions.
            return CruiserTriggerPolicy.Scan(actions);
        }
        catch (Exception e)
        {
            Log.WarnOnce("BindingProbe.bvc", "[DualSenseHaptics] could not read BetterVehicleControls bindings: " + e.Message);
        }
        // Null means the bindings could not be read, as distinct from a scan that found no trigger
        // use.
        return null;
    }

    internal static bool BvcLoaded()
    {
        // Plugin registry lookup by the same id as the action-map prefix; any failure counts as
        // not loaded.
        try { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(CruiserTriggerPolicy.BvcGuid); }
        catch (Exception) { return false; }
    }

    static bool IsGamepadPath(string path) =>
        path != null && (path.StartsWith("<Gamepad>", StringComparison.Ordinal)
                         || path.StartsWith("<DualSense", StringComparison.Ordinal)
                         || path.StartsWith("<XInput", StringComparison.Ordinal)
                         || path.StartsWith("<DualShock", StringComparison.Ordinal));
}
