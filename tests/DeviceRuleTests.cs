/*
 * Unit tests for the device rules. HID capability descriptions are built from JSON and passed to
 * TransportDetector to check the transport and output size it picks. Report bytes and checksums
 * from DsReportBuilder are checked, SendScheduler is stepped through its send reasons with
 * explicit timestamps, and PadChooser is driven with a small pad type whose facts are plain
 * fields. Each test creates its own scheduler, state and pads, so nothing is shared between tests.
 */
using DualSenseHaptics.Core;
using Xunit;

namespace DualSenseHaptics.Tests;

/// <summary>The transport decision, report building, the send scheduler and the pad chooser.</summary>
public sealed class DeviceRuleTests
{
    /// <summary>
    /// Builds the capability JSON with one element of report type 2 per output id. It then always
    /// appends a type 1 element with id 9, so every description also holds an element that must not
    /// count as an output id.
    /// </summary>
    private static HidCapabilities Caps(int size, params int[] outputIds) => HidCapabilities.Parse(
        "{\"vendorId\":1356,\"outputReportSize\":" + size + ",\"elements\":["
        + string.Join(",", outputIds.Select(id => "{\"reportId\":" + id + ",\"reportType\":2}"))
        + ",{\"reportId\":9,\"reportType\":1}]}");

    [Fact]
    public void Transport_DeclaredIdsWinThenTheSizeGuesses()
    {
        // Ids 2 and 0x31 are both declared and the size says 48, yet the expected result is
        // Bluetooth at 78 and not guessed: the declared 0x31 id outranks both id 2 and the
        // declared size.
        var both = TransportDetector.Decide(Caps(48, 2, 0x31));
        Assert.Equal((DsTransport.Bluetooth, 78, false), (both.Transport, both.OutSize, both.Guessed));
        // With only id 2 and a size of 0, the id alone gives USB, and the output size becomes 48
        // rather than the declared 0.
        var usb = TransportDetector.Decide(Caps(0, 2));
        Assert.Equal((DsTransport.Usb, 48, false), (usb.Transport, usb.OutSize, usb.Guessed));
        // No output ids are declared, so the decision rests on size alone: 78 yields Bluetooth
        // with Guessed set.
        var guessBt = TransportDetector.Decide(Caps(78));
        Assert.Equal((DsTransport.Bluetooth, 78, true), (guessBt.Transport, guessBt.OutSize, guessBt.Guessed));
        // Id 5 decides nothing, so size 64 yields a guessed USB result that keeps 64 as its output
        // size.
        var guessUsb = TransportDetector.Decide(Caps(64, 5));
        Assert.Equal((DsTransport.Usb, 64, true), (guessUsb.Transport, guessUsb.OutSize, guessUsb.Guessed));
        // A size of 2000 gives Unknown even though 0x31 is declared, so an out-of-range size
        // overrides a declared id.
        Assert.Equal(DsTransport.Unknown, TransportDetector.Decide(Caps(2000, 0x31)).Transport);
    }

    [Fact]
    public void Capabilities_HeaderKeysAfterTheElementsDoNotShadow()
    {
        // productId appears again after the elements array. The parser must keep the first value,
        // and the two identical output elements must collapse to a single id.
        var caps = HidCapabilities.Parse("{\"productId\":3302,\"elements\":[{\"reportId\":49,\"reportType\":2},"
            + "{\"reportId\":49,\"reportType\":2},{\"reportId\":1,\"reportType\":1}],\"productId\":1}");
        Assert.Equal(3302, caps.ProductId);
        Assert.Equal(new[] { 49 }, caps.OutputReportIds);
        // ElementCount still counts all three raw entries, including the duplicate and the input
        // element.
        Assert.Equal(3, caps.ElementCount);
        // Null input yields an empty id list instead of throwing.
        Assert.Empty(HidCapabilities.Parse(null).OutputReportIds);
    }

    [Fact]
    public void Reports_BluetoothLayoutsCarryTheirPrefixAndAValidCrc()
    {
        var s = new DsState { MotorLow = 200, ControlLightbar = true, Lightbar = new Rgb(1, 2, 3) };
        // In this default layout the common block starts 3 bytes in, behind the three prefix bytes
        // checked next, so common offsets are read as 3 plus the offset.
        var kernel = DsReportBuilder.BuildBt(s, 17, 78);
        Assert.Equal(new byte[] { 0x31, 0x10, 0x10 }, kernel[..3]);
        Assert.Equal(200, kernel[3 + DsReportBuilder.CommonMotorLow]);
        Assert.True(DsReportBuilder.BtCrcValid(kernel));
        // Flipping one bit inside the body must break the checksum, which shows that BtCrcValid
        // covers byte 40.
        kernel[40] ^= 1;
        Assert.False(DsReportBuilder.BtCrcValid(kernel));

        // The compact layout has a two-byte prefix, so its common block starts at offset 2. The
        // three lightbar bytes then sit from CommonRed through CommonBlue.
        var compact = DsReportBuilder.BuildBt(s, 3, 78, BtLayout.Compact);
        Assert.Equal(new byte[] { 0x31, 0x02 }, compact[..2]);
        Assert.Equal(new byte[] { 1, 2, 3 }, compact[(2 + DsReportBuilder.CommonRed)..(2 + DsReportBuilder.CommonBlue + 1)]);
        Assert.True(DsReportBuilder.BtCrcValid(compact));
    }

    [Fact]
    public void Reports_FlagsFollowTheControlledBlocksAndBadSizesThrow()
    {
        // Triggers are left uncontrolled while the mic LED and rumble mode are set, so each flag
        // byte must reflect only the blocks that are controlled.
        var s = new DsState { ControlTriggers = false, ControlMicLed = true, MicLed = 1, RumbleMode = RumbleFlagMode.V2 };
        // In USB reports the common block starts right after the report id, at offset 1.
        var usb = DsReportBuilder.BuildUsb(s, 63);
        // Flag 0 holds only the haptics-select bit because the trigger blocks are not controlled.
        Assert.Equal(DsReportBuilder.Flag0HapticsSelect, usb[1]);
        Assert.Equal(DsReportBuilder.Flag1MicMuteLed, usb[2]);
        Assert.Equal(DsReportBuilder.Flag2CompatibleVibration2, usb[1 + DsReportBuilder.CommonFlag2]);
        // With ControlTriggers false, the right trigger's first byte stays zero.
        Assert.Equal(0, usb[1 + DsReportBuilder.CommonRightTrigger]);
        // The USB builder rejects 47 bytes and the Bluetooth builder rejects 64. Build with an
        // Unknown transport throws ArgumentException instead of choosing a layout.
        Assert.Throws<ArgumentOutOfRangeException>(() => DsReportBuilder.BuildUsb(s, 47));
        Assert.Throws<ArgumentOutOfRangeException>(() => DsReportBuilder.BuildBt(s, 0, 64));
        Assert.Throws<ArgumentException>(() => DsReportBuilder.Build(DsTransport.Unknown, s, 0, new byte[78], 78));
    }

    [Fact]
    public void Scheduler_GivesEachReasonInItsTurn()
    {
        // A 2 s keepalive interval makes the keepalive at 2.07 land 2.01 s after the last
        // successful send at 0.06.
        var sch = new SendScheduler { KeepaliveInterval = 2f };
        var s = new DsState();
        // Nothing has been sent yet, so the first evaluation reports First. After a successful
        // send with unchanged state, the next evaluation reports None until ForceResend.
        Assert.Equal(SendReason.First, sch.Evaluate(s, 0f));
        sch.OnSent(s, 0f, true);
        Assert.Equal(SendReason.None, sch.Evaluate(s, 0.01f));
        sch.ForceResend();
        Assert.Equal(SendReason.Forced, sch.Evaluate(s, 0.01f));
        sch.OnSent(s, 0.01f, true);

        // A lightbar change 0.01 s after the last send is held back, but 0.04 s after it the
        // change is reported as Lights.
        s.ControlLightbar = true;
        Assert.Equal(SendReason.None, sch.Evaluate(s, 0.02f));
        Assert.Equal(SendReason.Lights, sch.Evaluate(s, 0.05f));
        // A motor change is reported as Actuators at once, at the same 0.02 s that held the
        // lightbar back.
        s.MotorLow = 9;
        Assert.Equal(SendReason.Actuators, sch.Evaluate(s, 0.02f));
        // A failed send turns the next evaluation into Retry. The success at 0.06 then restarts
        // the keepalive timer.
        sch.OnSent(s, 0.05f, false);
        Assert.Equal(SendReason.Retry, sch.Evaluate(s, 0.06f));
        sch.OnSent(s, 0.06f, true);
        Assert.Equal(SendReason.Keepalive, sch.Evaluate(s, 2.07f));
    }

    [Fact]
    public void Scheduler_BacksOffAfterRepeatedFailures()
    {
        var sch = new SendScheduler();
        var s = new DsState();
        // FailuresBeforeBackoff failures in a row, all at t=1, hold sends off at 1.5. By 2 the
        // scheduler is sending again and reports First, as if nothing had been delivered.
        for (int i = 0; i < sch.FailuresBeforeBackoff; i++) sch.OnSent(s, 1f, false);
        Assert.Equal(SendReason.None, sch.Evaluate(s, 1.5f));
        Assert.Equal(SendReason.First, sch.Evaluate(s, 2f));
    }

    [Fact]
    public void Scheduler_IncludesTriggersOnlyWhenDueOrChanged()
    {
        var sch = new SendScheduler();
        var s = new DsState();
        // After a send with unchanged triggers, neither a keepalive nor a lights send carries the
        // trigger blocks.
        sch.OnSent(s, 0f, true);
        Assert.False(sch.TriggersDue(s, SendReason.Keepalive));
        Assert.False(sch.TriggersDue(s, SendReason.Lights));
        // KeepaliveIncludesTriggers makes keepalives carry the triggers even when nothing has
        // changed.
        sch.KeepaliveIncludesTriggers = true;
        Assert.True(sch.TriggersDue(s, SendReason.Keepalive));
        // A changed trigger byte makes the triggers due for any reason, including Lights.
        s.RightTrigger[0] = 33;
        Assert.True(sch.TriggersDue(s, SendReason.Lights));
        // Once triggers are not controlled they are never due, even for a Forced send.
        s.ControlTriggers = false;
        Assert.False(sch.TriggersDue(s, SendReason.Forced));
    }

    /// <summary>
    /// Usable and Present default to true, so each test flips only the fact it needs.
    /// </summary>
    private sealed class Pad
    {
        public bool DualSense, XInput, Usable = true, Present = true;
    }

    /// <summary>
    /// Each answer is read straight from the pad's fields, so the chooser sees exactly the facts a
    /// test sets.
    /// </summary>
    private sealed class Facts : IPadFacts<Pad>
    {
        public bool IsDualSense(Pad d) => d.DualSense;
        public bool IsXInput(Pad d) => d.XInput;
        public bool Present(Pad d) => d.Present;
        public bool HidUsable(Pad d) => d.Usable;
    }

    [Fact]
    public void Chooser_PrefersAUsableDualSenseElseDrivesTheCurrentPad()
    {
        var facts = new Facts();
        var ds = new Pad { DualSense = true };
        var xbox = new Pad { XInput = true };
        var other = new Pad();

        // When the current pad is an XInput pad and a HID-usable pad of the first kind is found
        // (sixth argument), the chooser switches to that pad over HID.
        var c = PadChooser.Choose(true, xbox, true, null, null, ds, facts);
        Assert.Equal((PadChoiceKind.Hid, ds), (c.Kind, c.Device));
        // When the current pad is neither kind, it is driven through the fallback even though a
        // HID pad is available.
        c = PadChooser.Choose(true, other, true, null, null, ds, facts);
        Assert.Equal((PadChoiceKind.Fallback, other), (c.Kind, c.Device));
        // When the first flag is false, even the HID pad is only driven through the fallback.
        c = PadChooser.Choose(false, ds, true, null, null, ds, facts);
        Assert.Equal((PadChoiceKind.Fallback, ds), (c.Kind, c.Device));
        // When the fourth argument already holds the found pad, the result is Keep.
        Assert.Equal(PadChoiceKind.Keep, PadChooser.Choose(true, ds, true, ds, null, ds, facts).Kind);
        // With no current or found pad the result is None.
        Assert.Equal(PadChoiceKind.None, PadChooser.Choose<Pad>(true, null, true, null, null, null, facts).Kind);

        ds.Usable = false;
        // A pad that is not HID-usable is driven through the fallback.
        c = PadChooser.Choose(true, ds, true, null, null, ds, facts);
        Assert.Equal((PadChoiceKind.Fallback, ds), (c.Kind, c.Device));
        // With the third flag false and a pad in the fifth argument, the chooser keeps the
        // existing choice.
        Assert.Equal(PadChoiceKind.Keep, PadChooser.Choose(true, ds, false, null, xbox, ds, facts).Kind);
    }
}
