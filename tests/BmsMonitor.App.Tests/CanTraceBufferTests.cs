/*
 * Exercises CanTraceBuffer. Frames keeps the latest Capacity frames, newest added first. Messages
 * keeps one CanMessageRow per identifier and frame type, also capped at Capacity. When a new key
 * arrives at the cap, the row whose last frame is oldest is dropped. Clear resets both lists and
 * the per-key counts.
 */
using BmsMonitor.App.Can;
using Xunit;

namespace BmsMonitor.App.Tests;

public class CanTraceBufferTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 10, 0, 0);

    private static CanFrame Frame(uint id, double milliseconds, bool extended = false) =>
        new(id, extended, [1, 2], Start.AddMilliseconds(milliseconds));

    [Fact]
    public void Frames_are_newest_first_and_capped_while_one_identifier_keeps_one_row()
    {
        var trace = new CanTraceBuffer();
        // Capacity+1 standard frames 100 ms apart, then an extended frame with the same ID stamped
        // at 0. Frames is ordered by arrival, not timestamp, so the extended frame leads. The
        // frames at 0 and 100 ms fall out, leaving 200 ms last. The extended frame gets its own
        // row with count 1.
        for (var index = 0; index <= CanTraceBuffer.Capacity; index++) trace.Add(Frame(0x150, index * 100));
        trace.Add(Frame(0x150, 0, extended: true));

        Assert.Equal(CanTraceBuffer.Capacity, trace.Frames.Count);
        Assert.True(trace.Frames[0].IsExtended);
        Assert.Equal(Start.AddMilliseconds(CanTraceBuffer.Capacity * 100), trace.Frames[1].Timestamp);
        Assert.Equal(Start.AddMilliseconds(200), trace.Frames[^1].Timestamp);
        Assert.Equal(2, trace.Messages.Count);
        Assert.Equal(CanTraceBuffer.Capacity + 1, trace.Messages[0].Count);
        Assert.Equal("100.0", trace.Messages[0].IntervalText);
        Assert.Equal(1, trace.Messages[1].Count);
    }

    [Fact]
    public void A_new_identifier_when_full_evicts_the_row_whose_last_frame_is_oldest()
    {
        var trace = new CanTraceBuffer();
        for (uint id = 0; id < CanTraceBuffer.Capacity; id++) trace.Add(Frame(id, id));
        // Every ID sits at the cap with its last frame at id ms. Re-adding ID 0 refreshes it, so
        // when 0x7FF arrives, ID 1 (at 1 ms) is the oldest and is evicted.
        trace.Add(Frame(0, CanTraceBuffer.Capacity));
        trace.Add(Frame(0x7FF, CanTraceBuffer.Capacity + 1));

        Assert.Equal(CanTraceBuffer.Capacity, trace.Messages.Count);
        Assert.DoesNotContain(trace.Messages, row => row.Id == 1);
        Assert.Equal(2, trace.Messages.Single(row => row.Id == 0).Count);

        // An evicted ID comes back as a fresh row, so its count restarts at 1.
        trace.Add(Frame(1, CanTraceBuffer.Capacity + 2));
        Assert.Equal(1, trace.Messages.Single(row => row.Id == 1).Count);
    }

    [Fact]
    public void Clear_empties_both_lists_and_the_next_frame_starts_a_new_row()
    {
        var trace = new CanTraceBuffer();
        trace.Add(Frame(0x140, 0));
        trace.Add(Frame(0x140, 100));
        trace.Clear();

        Assert.Empty(trace.Frames);
        Assert.Empty(trace.Messages);
        // Without Clear this frame would have made a count of 3.
        trace.Add(Frame(0x140, 200));
        Assert.Equal(1, Assert.Single(trace.Messages).Count);
    }
}
