using System;
using System.Collections.Generic;

namespace DualSenseHaptics.Core
{
    /// <summary>
    /// The gas/brake trigger bindings found in the InputUtils asset. Null = not bound to a
    /// trigger. Found=false = the BVC actions were not found.
    /// </summary>
    public readonly struct PedalBindings
    {
        public PedalBindings(bool found, TriggerSide? gas, TriggerSide? brake)
        {
            Found = found;
            Gas = gas;
            Brake = brake;
        }

        public bool Found { get; }
        public TriggerSide? Gas { get; }
        public TriggerSide? Brake { get; }
        public bool AnyOnTrigger => Gas != null || Brake != null;

        public override string ToString()
        {
            if (!Found) return "BVC actions not found";
            return "gas=" + (Gas == null ? "not on a trigger" : "" + Gas)
                + " brake=" + (Brake == null ? "not on a trigger" : "" + Brake);
        }
    }

    /// <summary>Outcome of the Cruiser trigger decision: on/off plus the resolved trigger sides.</summary>
    public readonly struct CruiserTriggerDecision
    {
        public CruiserTriggerDecision(bool enabled, TriggerSide gasSide, TriggerSide brakeSide, string reason)
        {
            Enabled = enabled;
            GasSide = gasSide;
            BrakeSide = brakeSide;
            Reason = reason;
        }

        public bool Enabled { get; }
        public TriggerSide GasSide { get; }
        public TriggerSide BrakeSide { get; }
        public string Reason { get; }

        public override string ToString()
        {
            return (Enabled ? "on" : "off") + " (gas=" + GasSide + " brake=" + BrakeSide + "): "
                + Reason;
        }
    }

    /// <summary>
    /// The "Cruiser triggers" policy: Auto follows the real bindings (Not-Bound or
    /// non-trigger bindings do not count), On/Off are config overrides.
    /// </summary>
    public static class CruiserTriggerPolicy
    {
        public const string BvcGuid = "uk.1a3.bettervehiclecontrols";
        public const string BvcActionMapPrefix = "uk.1a3.bettervehiclecontrols";
        public const string GasAction = "GasPedalKey";
        public const string BrakeAction = "BrakePedalKey";

        public static CruiserTriggerDecision Decide(CruiserTriggerMode mode, bool bvcLoaded,
            PedalBindings? bindings)
        {
            // Default when nothing is known: gas on Right, brake on Left. A known brake on Right
            // pushes gas to Left.
            TriggerSide gasSide = bindings?.Gas
                ?? (bindings?.Brake == TriggerSide.Right ? TriggerSide.Left : TriggerSide.Right);
            TriggerSide brakeSide = bindings?.Brake
                ?? (gasSide == TriggerSide.Right ? TriggerSide.Left : TriggerSide.Right);
            // Both pedals bound to the same trigger still yield two distinct sides, with brake
            // moved to the other trigger.
            if (gasSide == brakeSide)
                brakeSide = gasSide == TriggerSide.Right ? TriggerSide.Left : TriggerSide.Right;

            switch (mode)
            {
                // On and Off ignore whether BVC is loaded and what the bindings are. Only the
                // sides come from the bindings.
                case CruiserTriggerMode.On:
                    return new CruiserTriggerDecision(true, gasSide, brakeSide, "config: On");
                case CruiserTriggerMode.Off:
                    return new CruiserTriggerDecision(false, gasSide, brakeSide, "config: Off");
            }
            // Auto.
            if (!bvcLoaded)
                return new CruiserTriggerDecision(false, gasSide, brakeSide,
                    "Auto: BetterVehicleControls not loaded (vanilla gas/brake are on the left stick)");
            // Unreadable bindings count as On, since BVC's defaults put the pedals on the
            // triggers.
            if (bindings == null || !bindings.Value.Found)
                return new CruiserTriggerDecision(true, gasSide, brakeSide,
                    "Auto: BetterVehicleControls loaded, its bindings could not be read; assuming triggers");
            // Found but neither pedal is on a trigger, for example Not-Bound or a stick or
            // keyboard path, so the triggers stay off.
            if (!bindings.Value.AnyOnTrigger)
                return new CruiserTriggerDecision(false, gasSide, brakeSide, "Auto: " + bindings.Value);
            return new CruiserTriggerDecision(true, gasSide, brakeSide, "Auto: " + bindings.Value);
        }

        /// <summary>
        /// Scan InputUtils rebind entries (ActionMapName, ActionName, PathOverride) for the
        /// two BVC actions the mod uses. The action map name must carry the BVC mod guid as
        /// prefix so other mods rebinding an action with the same name cannot leak in.
        /// First match per action wins (list order, no duplicates expected).
        /// </summary>
        public static PedalBindings Scan(IEnumerable<(string map, string action, string path)> bindings)
        {
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));
            bool found = false;
            TriggerSide? gas = null;
            TriggerSide? brake = null;
            foreach (var b in bindings)
            {
                // The prefix match is case-insensitive. The action name below must match exactly,
                // including case.
                if (b.map == null || !b.map.StartsWith(BvcActionMapPrefix,
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                bool isGas = string.Equals(b.action, GasAction, StringComparison.Ordinal);
                bool isBrake = string.Equals(b.action, BrakeAction, StringComparison.Ordinal);
                if (!isGas && !isBrake) continue;
                // Set even when the path is not a trigger, so "found but unbound" stays distinct
                // from "not found".
                found = true;
                var side = BindingPaths.TriggerSideOf(b.path);
                // Later entries can still fill a pedal that earlier entries left off a trigger.
                if (side == null) continue;
                if (isGas && gas == null) gas = side;
                if (isBrake && brake == null) brake = side;
            }
            return new PedalBindings(found, gas, brake);
        }
    }
}
