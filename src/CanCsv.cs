/*
 * Turns either raw frames or per-identifier summary rows into CSV text. The grouped flag picks the
 * header and adds count and interval columns, and every field is wrapped in double quotes.
 */
using System.Globalization;
using System.Text;

namespace BmsMonitor.App.Can;

public static class CanCsv
{
    public static string Serialize(IEnumerable<object> items, bool grouped)
    {
        var csv = new StringBuilder(grouped
            ? "最后接收时间,ID,帧类型,分类,DLC,数据 HEX,次数,间隔 ms\r\n"
            : "接收时间,ID,帧类型,分类,DLC,数据 HEX\r\n");
        foreach (var item in items)
        {
            var row = item as CanMessageRow;
            // An item that is not a CanMessageRow is cast to CanFrame, and that cast throws
            // InvalidCastException for any other type.
            var frame = row?.Frame ?? (CanFrame)item;
            var values = new List<string>
            {
                frame.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                "0x" + frame.IdText,
                frame.FrameType,
                CanMessageRow.Classify(frame.Id),
                frame.Dlc.ToString(CultureInfo.InvariantCulture),
                frame.DataText
            };
            if (grouped)
            {
                // Grouped output needs every item to be a CanMessageRow, and a row with no
                // interval yet writes an empty field.
                values.Add(row!.Count.ToString(CultureInfo.InvariantCulture));
                values.Add(row.IntervalMilliseconds?.ToString("F3", CultureInfo.InvariantCulture) ?? "");
            }
            // Embedded quotes are doubled, so the value a"b is written as "a""b".
            csv.AppendLine(string.Join(",", values.Select(value => "\"" + value.Replace("\"", "\"\"") + "\"")));
        }
        return csv.ToString();
    }
}
