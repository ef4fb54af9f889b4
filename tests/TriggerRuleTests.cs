/*
 * Tests the cruiser trigger logic: reading a trigger side from a binding path, scanning mod key
 * bindings, deciding whether and which trigger acts as gas or brake, and the bytes the profile
 * writes. Each test feeds literal inputs to static methods or a fresh profile and compares the
 * results with fixed expected values.
 */
using DualSenseHaptics.Core;
using Xunit;

namespace DualSenseHaptics.Tests;

/// <summary>The cruiser trigger policy, the binding paths it reads and the cruiser profile.</summary>
public sealed class TriggerRuleTests
{
    [Fact]
    public void BindingPaths_ReadTheTriggerSideFromTheLastSegment()
    {
        Assert.Equal(TriggerSide.Left, BindingPaths.TriggerSideOf("<Gamepad>/leftTrigger"));
        Assert.Equal(TriggerSide.Right, BindingPaths.TriggerSideOf("rightTriggerButton"));
        // A Not-Bound segment yields null even when the last segment names a trigger.
        Assert.Null(BindingPaths.TriggerSideOf("<Gamepad>/Not-Bound/rightTrigger"));
        Assert.Null(BindingPaths.TriggerSideOf("<Keyboard>/space"));
        Assert.Null(BindingPaths.TriggerSideOf(""));
    }

    [Fact]
    public void Scan_OnlyReadsTheBvcMapsAndTellsFoundFromBound()
    {
        // Found is expected true, gas null despite two gas entries, and brake left; the other.mod
        // entry must not count.
        var p = CruiserTriggerPolicy.Scan(new[]
        {
            ("other.mod", "GasPedalKey", "<Gamepad>/leftTrigger"),
            ("UK.1A3.BetterVehicleControls.Pedals", "gaspedalkey", "<Gamepad>/leftTrigger"),
            ("uk.1a3.bettervehiclecontrols", "GasPedalKey", "<Gamepad>/Not-Bound"),
            ("uk.1a3.bettervehiclecontrols", "BrakePedalKey", "<Gamepad>/leftTrigger"),
        });
        Assert.Equal((true, (TriggerSide?)null, (TriggerSide?)TriggerSide.Left), (p.Found, p.Gas, p.Brake));
        // A map id outside the bvc maps leaves Found false, even with a valid trigger binding.
        Assert.False(CruiserTriggerPolicy.Scan(new[] { ("x", "GasPedalKey", "<Gamepad>/leftTrigger") }).Found);
    }

    [Fact]
    public void Decide_AutoFollowsBvcAndItsBindings()
    {
        var none = new PedalBindings(true, null, null);
        // Auto needs the bvc flag and, when bindings are given, at least one bound pedal; On and
        // Off ignore both.
        Assert.False(CruiserTriggerPolicy.Decide(CruiserTriggerMode.Auto, false, null).Enabled);
        Assert.True(CruiserTriggerPolicy.Decide(CruiserTriggerMode.Auto, true, null).Enabled);
        Assert.False(CruiserTriggerPolicy.Decide(CruiserTriggerMode.Auto, true, none).Enabled);
        Assert.True(CruiserTriggerPolicy.Decide(CruiserTriggerMode.On, false, none).Enabled);
        Assert.False(CruiserTriggerPolicy.Decide(CruiserTriggerMode.Off, true, null).Enabled);

        // With only gas bound, the brake takes the opposite trigger.
        var d = CruiserTriggerPolicy.Decide(CruiserTriggerMode.Auto, true, new PedalBindings(true, TriggerSide.Left, null));
        Assert.Equal((true, TriggerSide.Left, TriggerSide.Right), (d.Enabled, d.GasSide, d.BrakeSide));
        d = CruiserTriggerPolicy.Decide(CruiserTriggerMode.On, true, new PedalBindings(true, null, TriggerSide.Right));
        Assert.Equal((TriggerSide.Left, TriggerSide.Right), (d.GasSide, d.BrakeSide));
        // Both bound to left still gives left gas and right brake, so the sides never collide.
        d = CruiserTriggerPolicy.Decide(CruiserTriggerMode.On, true, new PedalBindings(true, TriggerSide.Left, TriggerSide.Left));
        Assert.Equal((TriggerSide.Left, TriggerSide.Right), (d.GasSide, d.BrakeSide));
    }

    [Fact]
    public void Profile_RevsAgainstTheGasAndVibratesAHardBrake()
    {
        var profile = new CruiserTriggerProfile();
        var gas = new byte[11];
        var brake = new byte[11];
        var c = new CruiserInputs { InControl = true, Ignition = true, Gear = CruiserGear.Drive, GasPressed = true, Rpm01 = 1f, Speed = 20f, BrakePressed = true };
        profile.Compute(c, 1f, gas, brake);
        Assert.Equal(new byte[] { 33, 38 }, new[] { gas[0], brake[0] });

        // Park drops both first bytes to 5, whatever the other inputs are.
        c.Gear = CruiserGear.Park;
        profile.Compute(c, 1f, gas, brake);
        Assert.Equal(new byte[] { 5, 5 }, new[] { gas[0], brake[0] });

        // 4.55 keeps 4 but 4.7 gives 5, so a change needs more than plain rounding; 9 is held to
        // 7.
        Assert.Equal(4, CruiserTriggerProfile.Step(4, 4.55f, 2, 7));
        Assert.Equal(5, CruiserTriggerProfile.Step(4, 4.7f, 2, 7));
        Assert.Equal(7, CruiserTriggerProfile.Step(-1, 9f, 2, 7));
    }
}
