/*
 * Parses user text into inclusive identifier ranges and tests identifiers against them. An empty
 * range list matches every identifier.
 */
using System.Globalization;

namespace BmsMonitor.App.Can;

public sealed class CanIdFilter
{
    private readonly (uint Start, uint End)[] _ranges;

    private CanIdFilter((uint Start, uint End)[] ranges) => _ranges = ranges;

    public bool Matches(uint id) =>
        _ranges.Length == 0 || _ranges.Any(range => id >= range.Start && id <= range.End);

    public static bool TryParse(string? text, out CanIdFilter filter)
    {
        // Every false return leaves the out filter as this empty, match-all filter.
        filter = new CanIdFilter([]);
        if (string.IsNullOrWhiteSpace(text)) return true;
        var ranges = new List<(uint Start, uint End)>();
        // Full-width commas and semicolons also count as separators, so "100-10F；150" yields the
        // ranges 0x100–0x10F and 0x150–0x150.
        var pieces = text.Replace('，', ',').Split([',', ';', '；', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Text made only of separators, such as ",;", fails here.
        if (pieces.Length == 0) return false;
        foreach (var piece in pieces)
        {
            var range = piece.Split('-');
            if (range.Length > 2 || !ReadId(range[0], out var start)) return false;
            uint end = start;
            // A single value becomes a one-identifier range, and a reversed range such as 200-100
            // fails.
            if (range.Length == 2 && (!ReadId(range[1], out end) || end < start)) return false;
            ranges.Add((start, end));
        }
        filter = new CanIdFilter(ranges.ToArray());
        return true;
    }

    private static bool ReadId(string text, out uint id)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        // Digits are always read as hex with an optional 0x prefix, and values above 0x1FFFFFFF,
        // the 29-bit extended limit, are rejected.
        return uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id) && id <= 0x1FFFFFFF;
    }
}
