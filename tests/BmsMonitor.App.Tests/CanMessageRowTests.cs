/*
 * Covers CanMessageRow. A row accepts only frames of its own identifier and frame type, counts
 * each accepted update, raises PropertyChanged, and tracks the gap to the previous frame. Snapshot
 * copies the values out so later updates leave it unchanged. Classify turns an identifier into a
 * category label.
 */
using BmsMonitor.App.Can;
using Xunit;

namespace BmsMonitor.App.Tests;

public class CanMessageRowTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 10, 0, 0);

    [Fact]
    public void Update_with_another_identifier_or_frame_type_throws()
    {
        var row = new CanMessageRow(new CanFrame(0x150, false, [], Start));

        // Both mismatches throw before counting, so the row still shows only the frame it was
        // built from.
        Assert.Throws<ArgumentException>(() => row.Update(new CanFrame(0x151, false, [], Start)));
        Assert.Throws<ArgumentException>(() => row.Update(new CanFrame(0x150, true, [], Start)));
        Assert.Equal(1, row.Count);
    }

    [Fact]
    public void Update_notifies_an_earlier_frame_leaves_no_interval_and_a_snapshot_keeps_its_values()
    {
        var row = new CanMessageRow(new CanFrame(0x150, false, [1], Start));
        var changes = 0;
        row.PropertyChanged += (_, _) => changes++;
        row.Update(new CanFrame(0x150, false, [2], Start.AddMilliseconds(100)));
        var snapshot = row.Snapshot();

        // A frame stamped earlier than the last one is still counted (3) but clears the interval
        // to null, shown as a dash. The snapshot taken before keeps count 2, interval 100.0 and
        // data 02, and the two updates raised one notification each.
        row.Update(new CanFrame(0x150, false, [3], Start));

        Assert.Equal(2, changes);
        Assert.Equal(3, row.Count);
        Assert.Null(row.IntervalMilliseconds);
        Assert.Equal("—", row.IntervalText);
        Assert.Equal(2, snapshot.Count);
        Assert.Equal("100.0", snapshot.IntervalText);
        Assert.Equal("02", snapshot.DataText);
    }

    /// <summary>
    /// The table includes extended identifiers as well as 0x152, which sits among the voltage
    /// identifiers yet gets the fallback label.
    /// </summary>
    [Theory]
    [InlineData(0x140u, "BMS 状态")]
    [InlineData(0x186040F3u, "BMS 状态")]
    [InlineData(0x150u, "电芯电压")]
    [InlineData(0x151u, "电芯电压")]
    [InlineData(0x153u, "电芯电压")]
    [InlineData(0x154u, "电芯电压")]
    [InlineData(0x156u, "温度")]
    [InlineData(0x186140F3u, "BMS 极值")]
    [InlineData(0x152u, "其他")]
    public void Classify_gives_each_label(uint id, string category) => Assert.Equal(category, CanMessageRow.Classify(id));
}
