/*
 * Pins the exact CSV text that CanCsv.Serialize produces for raw frames and for grouped rows.
 * Every field is quoted and timestamps carry milliseconds. The header line ends in CRLF while each
 * data line ends in Environment.NewLine. An item of another type fails the cast.
 */
using BmsMonitor.App.Can;
using Xunit;

namespace BmsMonitor.App.Tests;

public class CanCsvTests
{
    private static readonly CanFrame Frame = new(0x186140F3, true, [0x0C, 0xAB], new DateTime(2026, 1, 2, 3, 4, 5, 67));

    [Fact]
    public void Raw_output_quotes_every_field_of_each_frame()
    {
        Assert.Equal(
            "接收时间,ID,帧类型,分类,DLC,数据 HEX\r\n" +
            "\"2026-01-02 03:04:05.067\",\"0x186140F3\",\"扩展帧\",\"BMS 极值\",\"2\",\"0C AB\"" + Environment.NewLine,
            CanCsv.Serialize([Frame], grouped: false));
    }

    [Fact]
    public void Grouped_output_adds_count_and_interval_with_an_empty_field_before_an_interval_exists()
    {
        var row = new CanMessageRow(Frame);
        var single = new CanMessageRow(new CanFrame(0x156, false, [], Frame.Timestamp));
        // The second frame comes 100.5 ms later. It raises the count to 2, moves the last time to
        // .167 and gives an interval written with three decimals. The row built from one empty
        // frame writes DLC 0 and empty fields for data and interval.
        row.Update(Frame with { Timestamp = Frame.Timestamp.AddMilliseconds(100.5) });

        Assert.Equal(
            "最后接收时间,ID,帧类型,分类,DLC,数据 HEX,次数,间隔 ms\r\n" +
            "\"2026-01-02 03:04:05.167\",\"0x186140F3\",\"扩展帧\",\"BMS 极值\",\"2\",\"0C AB\",\"2\",\"100.500\"" + Environment.NewLine +
            "\"2026-01-02 03:04:05.067\",\"0x156\",\"标准帧\",\"温度\",\"0\",\"\",\"1\",\"\"" + Environment.NewLine,
            CanCsv.Serialize([row, single], grouped: true));
    }

    /// <summary>
    /// Serialize casts each item to a row or a frame, so a string surfaces as InvalidCastException
    /// rather than as skipped output.
    /// </summary>
    [Fact]
    public void An_item_that_is_neither_a_row_nor_a_frame_throws() =>
        Assert.Throws<InvalidCastException>(() => CanCsv.Serialize(["text"], grouped: false));
}
