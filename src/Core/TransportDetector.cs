using System.Collections.Generic;

namespace DualSenseHaptics.Core;

/// <summary>
/// The transport verdict, with the evidence for it — written to the log either way.
/// </summary>
public readonly struct TransportDecision
{
    public TransportDecision(DsTransport transport, int outSize, bool guessed, string reason)
    {
        Transport = transport;
        OutSize = outSize;
        Guessed = guessed;
        Reason = reason;
    }

    public DsTransport Transport { get; }

    /// <summary>Report length to build for this transport, counted from the report ID.</summary>
    public int OutSize { get; }

    /// <summary><c>true</c> when no declared report id decided it and the size did instead.</summary>
    public bool Guessed { get; }

    public string Reason { get; }

    public override string ToString() => $"{Transport} outSize={OutSize}{(Guessed ? " (guessed)" : "")}: {Reason}";
}

/// <summary>
/// Detects Bluetooth vs USB transport and the output report length that goes with it.
/// </summary>
/// <remarks>
/// A declared output report id names the transport: <c>0x31</c> (78 bytes) is Bluetooth,
/// <c>0x02</c> (48 bytes) is USB, and Bluetooth wins when both are declared. Without either,
/// the declared <c>outputReportSize</c> decides, and the verdict is marked as guessed.
/// </remarks>
public static class TransportDetector
{
    private const int CommandBufferSize = 1024;
    private const int ReportIdBt = 0x31;
    private const int ReportIdUsb = 0x02;
    private const int BtMinOutSize = 78;
    private const int UsbMinOutSize = 48;

    public static TransportDecision Decide(HidCapabilities caps)
    {
        if (caps is null)
        {
            throw new ArgumentNullException(nameof(caps));
        }

        var size = caps.OutputReportSize;
        // Checked before the ids, so an oversized declaration is Unknown even when 0x31 is
        // declared.
        if (size > CommandBufferSize)
        {
            return new TransportDecision(DsTransport.Unknown, size, false,
                $"outputReportSize {size} exceeds the {CommandBufferSize}-byte command buffer");
        }

        var hasUsb = Contains(caps.OutputReportIds, ReportIdUsb);
        var hasBt = Contains(caps.OutputReportIds, ReportIdBt);

        if (hasBt)
        {
            // The report ID names the transport, so when the descriptor declares it the name is
            // binding, and the length is padded up to the Bluetooth minimum.
            return new TransportDecision(DsTransport.Bluetooth, System.Math.Max(size, BtMinOutSize),
                false, $"output report 0x{ReportIdBt:X2} declared" + SizeNote(size, BtMinOutSize));
        }

        if (hasUsb)
        {
            return new TransportDecision(DsTransport.Usb, System.Math.Max(size, UsbMinOutSize),
                false, $"output report 0x{ReportIdUsb:X2} declared" + SizeNote(size, UsbMinOutSize));
        }

        var why = caps.OutputReportIds.Count == 0
            ? "no output report ids in the descriptor"
            : $"neither 0x{ReportIdUsb:X2} nor 0x{ReportIdBt:X2} declared";
        // Without ids, a size of 0 (absent) becomes USB padded to 48.
        return size >= BtMinOutSize
            ? new TransportDecision(DsTransport.Bluetooth, size, true,
                $"{why}; outputReportSize {size} >= {BtMinOutSize}")
            : new TransportDecision(DsTransport.Usb, System.Math.Max(size, UsbMinOutSize), true,
                $"{why}; outputReportSize {size} < {BtMinOutSize}" + SizeNote(size, UsbMinOutSize));
    }

    private static bool Contains(IReadOnlyList<int> ids, int id)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            if (ids[i] == id)
            {
                return true;
            }
        }

        return false;
    }

    private static string SizeNote(int declared, int min) =>
        declared >= min ? "" : $" (declared outputReportSize {declared} < {min}, padded)";
}
