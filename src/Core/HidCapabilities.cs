using System.Globalization;
using System.Text.RegularExpressions;

namespace DualSenseHaptics.Core;

/// <summary>
/// What a HID device's own descriptor declares about its reports, parsed from the JSON that
/// <c>InputDevice.description.capabilities</c> carries.
/// </summary>
/// <remarks>
/// Pure data out of a decimal-int scan: no Unity, no JSON library.
/// </remarks>
public sealed class HidCapabilities
{
    /// <summary><c>"outputReportSize"</c>: the host's requested output transfer size, 78 over
    /// Bluetooth and 48 over USB on this device. Zero when the descriptor omits or mangles it.</summary>
    public int OutputReportSize { get; private set; }

    /// <summary><c>"reportType": 2</c> elements are output; these are their <c>reportId</c>s,
    /// sorted with duplicates removed.</summary>
    public IReadOnlyList<int> OutputReportIds { get; private set; } = Array.Empty<int>();

    public int VendorId { get; private set; }

    public int ProductId { get; private set; }

    /// <summary>Declared input-report size in bytes. Zero when absent.</summary>
    public int InputReportSize { get; private set; }

    /// <summary>Number of report-layout elements found, input and output both.</summary>
    public int ElementCount { get; private set; }

    /// <summary><c>"reportType"</c> value for output.</summary>
    public const int ReportTypeOutput = 2;

    private static readonly Regex ElementsStart =
        new Regex("\"elements\"\\s*:\\s*\\[", RegexOptions.CultureInvariant);

    private static readonly Regex ObjectRx =
        new Regex(@"\{[^{}\[\]]*\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads the scalars that precede the element list, then every output element.
    /// </summary>
    /// <remarks>
    /// Scoping the scalar scan to the text before <c>"elements"</c> is deliberate: keys that
    /// appear after that point must not shadow the header values. The element scan is per object,
    /// so a layout whose field order differs per element still parses.
    /// </remarks>
    public static HidCapabilities Parse(string json)
    {
        var result = new HidCapabilities();
        if (string.IsNullOrEmpty(json))
        {
            return result;
        }

        try
        {
            var start = ElementsStart.Match(json);
            // Without an element list the whole text is the header.
            var header = start.Success ? json.Substring(0, start.Index) : json;

            result.VendorId = Int(header, "vendorId");
            result.ProductId = Int(header, "productId");
            result.InputReportSize = Int(header, "inputReportSize");
            result.OutputReportSize = Int(header, "outputReportSize");

            if (!start.Success)
            {
                return result;
            }

            var from = start.Index + start.Length;
            // The first ']' ends the scan; ObjectRx excludes brackets, so nested arrays inside an
            // element stop that element from matching.
            var end = json.IndexOf(']', from);
            if (end < 0)
            {
                end = json.Length;
            }

            var ids = new SortedSet<int>();
            foreach (Match obj in ObjectRx.Matches(json.Substring(from, end - from)))
            {
                // Counts every flat object, even one without a reportType.
                result.ElementCount++;
                var type = Int(obj.Value, "reportType");
                if (type == ReportTypeOutput)
                {
                    // A missing reportId parses as 0, and the set folds duplicates.
                    ids.Add(Int(obj.Value, "reportId"));
                }
            }

            result.OutputReportIds = new List<int>(ids);
        }
        catch (Exception)
        {
            // Never throw on a driver's own words: return what was parsed so far.
        }

        return result;
    }

    private static int Int(string text, string key)
    {
        // The key goes into the pattern unescaped, so only plain identifier keys are safe to pass;
        // only the first occurrence is read.
        var m = Regex.Match(text, "\"" + key + "\"\\s*:\\s*(-?\\d+)", RegexOptions.CultureInvariant);
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : 0;
    }
}
