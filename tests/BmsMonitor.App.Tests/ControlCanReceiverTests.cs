/*
 * Drives ControlCanReceiver against native code that reads its frames from a file named by
 * CONTROLCAN_FRAMES. Each test writes that file before opening, then waits for events raised on
 * the receive thread. The tests check that data frames arrive in file order and that a bad device
 * or channel throws and leaves the receiver closed. A throwing FrameReceived handler must be
 * reported through ReceiveError.
 */
using System.Runtime.InteropServices;
using BmsMonitor.App.Can;
using Xunit;

namespace BmsMonitor.App.Tests;

// Runs against the adapter's stand-in from stubs/ControlCAN. Its tests share the one device, so they
// stay in one class, which xunit never runs in parallel with itself.
public class ControlCanReceiverTests
{
    // Environment.SetEnvironmentVariable does not reach native code on Linux.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Writes the lines to a new temp file and points CONTROLCAN_FRAMES at it through libc,
    /// overwriting any earlier value. This has to happen before Open for the frames to be used.
    /// </summary>
    private static void UseFrames(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        setenv("CONTROLCAN_FRAMES", path, 1);
    }

    /// <summary>
    /// The handler is attached before Open so no early frame is missed. It locks the list because
    /// it runs on the receive thread and releases the semaphore once per frame. Each expected frame
    /// gets up to 5 s. The receiver is left open, and only the handler is detached.
    /// </summary>
    private static List<CanFrame> Receive(ICanReceiver receiver, int count)
    {
        var frames = new List<CanFrame>();
        using var done = new SemaphoreSlim(0);
        EventHandler<CanFrame> handler = (_, frame) =>
        {
            lock (frames) frames.Add(frame);
            done.Release();
        };
        receiver.FrameReceived += handler;
        receiver.Open(0, 0);
        for (var index = 0; index < count; index++) Assert.True(done.Wait(5000));
        receiver.FrameReceived -= handler;
        return frames;
    }

    [Fact]
    public void Open_delivers_the_data_frames_in_order_and_a_second_open_works()
    {
        // Lines take an optional parenthesized prefix with or without a space, a hex ID, '#', and
        // bytes written with or without dots. The blank line and the 124#R line give no frame. The
        // nine bytes on 125 arrive as the first eight.
        UseFrames("123#0102", "", "(0.05) 186040F3#0A.0B.0C", "124#R", "(0.1)125#010203040506070809");
        using ICanReceiver receiver = new ControlCanReceiver();

        var frames = Receive(receiver, 3);

        Assert.True(receiver.IsOpen);
        Assert.Equal([0x123u, 0x186040F3u, 0x125u], frames.Select(frame => frame.Id));
        Assert.Equal([false, true, false], frames.Select(frame => frame.IsExtended));
        Assert.Equal([1, 2], frames[0].Data);
        Assert.Equal([10, 11, 12], frames[1].Data);
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], frames[2].Data);
        receiver.Close();
        Assert.False(receiver.IsOpen);
        // After Close, a second Open replays the same file, so three frames arrive again.
        Assert.Equal(3, Receive(receiver, 3).Count);
        Assert.True(receiver.IsOpen);
    }

    [Fact]
    public void Open_of_a_missing_device_or_channel_throws_and_stays_closed()
    {
        UseFrames();
        using ICanReceiver receiver = new ControlCanReceiver();

        // Device index 1 fails at device open with a fixed message. Channel index 2 fails at
        // initialisation, and the message names it CAN3 along with the rate text.
        var missing = Assert.Throws<InvalidOperationException>(() => receiver.Open(1, 0));
        Assert.Equal("打开 USBCAN-II 失败，请检查驱动、设备索引及 ControlCAN.dll。", missing.Message);
        Assert.False(receiver.IsOpen);
        var channel = Assert.Throws<InvalidOperationException>(() => receiver.Open(0, 2, CanBaudRate.Kbps500));
        Assert.StartsWith("VCI_InitCAN 失败", channel.Message);
        Assert.Contains("CAN3", channel.Message);
        Assert.Contains("500K", channel.Message);
        Assert.False(receiver.IsOpen);
    }

    [Fact]
    public async Task A_throwing_handler_is_reported_through_ReceiveError()
    {
        UseFrames("150#01");
        using ICanReceiver receiver = new ControlCanReceiver();
        var error = new TaskCompletionSource<string>();
        // The exception is caught on the receive thread and its message is passed on, which is why
        // the test sees the text instead of a crash.
        receiver.FrameReceived += (_, _) => throw new InvalidOperationException("处理失败");
        receiver.ReceiveError += (_, message) => error.TrySetResult(message);

        receiver.Open(0, 0);

        Assert.Equal("处理失败", await error.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
