/*
 * Opens one channel of a USBCAN-II adapter through ControlCAN.dll and runs a background task that
 * polls it, raising FrameReceived for each data frame and skipping remote frames. The loop starts
 * only after every native open step succeeds. Close cancels the loop, waits briefly, then resets
 * the channel and closes the device. The indexes stored by Open are shared by the loop and Close,
 * and events fire on the loop's thread-pool thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BmsMonitor.App.Can;

/// <summary>
/// ControlCAN.dll 只听模式接收器。不主动发送任何报文。
/// </summary>
public sealed class ControlCanReceiver : ICanReceiver
{
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private uint _deviceIndex;
    private uint _channelIndex;

    public bool IsOpen { get; private set; }
    public event EventHandler<CanFrame>? FrameReceived;
    public event EventHandler<string>? ReceiveError;

    public void Open(uint deviceIndex, uint channelIndex, CanBaudRate baudRate = CanBaudRate.Kbps250)
    {
        // A second Open while open is a no-op, so new indexes or a new baud rate are ignored until
        // Close.
        if (IsOpen)
        {
            return;
        }

        _deviceIndex = deviceIndex;
        _channelIndex = channelIndex;

        var opened = ControlCanNative.VCI_OpenDevice(ControlCanNative.VciUsbCan2, deviceIndex, 0);
        if (opened != ControlCanNative.StatusOk)
        {
            throw new InvalidOperationException("打开 USBCAN-II 失败，请检查驱动、设备索引及 ControlCAN.dll。");
        }

        var (timing0, timing1) = baudRate.ToTiming();
        var config = new ControlCanNative.VciInitConfig
        {
            AccCode = 0,
            AccMask = 0xFFFFFFFF,
            Filter = 1,
            Timing0 = timing0,
            Timing1 = timing1,
            Mode = 1
        };

        var initialized = ControlCanNative.VCI_InitCAN(ControlCanNative.VciUsbCan2, deviceIndex, channelIndex, ref config);
        if (initialized != ControlCanNative.StatusOk)
        {
            // Init failed after the device opened, so the device is closed before throwing.
            ControlCanNative.VCI_CloseDevice(ControlCanNative.VciUsbCan2, deviceIndex);
            throw new InvalidOperationException(
                $"VCI_InitCAN 失败（返回 {initialized}，通道 CAN{channelIndex + 1}，{baudRate.ToDisplayText()}，只听模式）。");
        }

        var started = ControlCanNative.VCI_StartCAN(ControlCanNative.VciUsbCan2, deviceIndex, channelIndex);
        if (started != ControlCanNative.StatusOk)
        {
            // Start failed, so the channel is reset and the device closed, undoing the earlier
            // steps in reverse order.
            ControlCanNative.VCI_ResetCAN(ControlCanNative.VciUsbCan2, deviceIndex, channelIndex);
            ControlCanNative.VCI_CloseDevice(ControlCanNative.VciUsbCan2, deviceIndex);
            throw new InvalidOperationException($"VCI_StartCAN 失败（返回 {started}，通道 CAN{channelIndex + 1}）。");
        }

        // IsOpen and the token source are set only after every native step succeeds, so a throw
        // above leaves the receiver closed.
        IsOpen = true;
        _cts = new CancellationTokenSource();
        _receiveTask = Task.Run(() => ReceiveLoop(_cts.Token));
    }

    private void ReceiveLoop(CancellationToken token)
    {
        // One reusable buffer of 100 records, with Data and Reserved preallocated at their
        // marshalled sizes of 8 and 3.
        var objects = Enumerable.Range(0, 100)
            .Select(_ => new ControlCanNative.VciCanObj { Data = new byte[8], Reserved = new byte[3] })
            .ToArray();

        try
        {
            while (!token.IsCancellationRequested)
            {
                var count = ControlCanNative.VCI_Receive(
                    ControlCanNative.VciUsbCan2,
                    _deviceIndex,
                    _channelIndex,
                    objects,
                    (uint)objects.Length,
                    50);

                // Zero means nothing arrived within the wait; uint.MaxValue is also treated as no
                // data, and the loop polls again.
                if (count is 0 or uint.MaxValue)
                {
                    continue;
                }

                // The count is capped at the buffer length, so a reported 150 still reads only 100
                // records.
                for (var index = 0; index < Math.Min(count, objects.Length); index++)
                {
                    var obj = objects[index];
                    // 先剔除远程帧，剩下的数据帧再按 DataLen 截取负载。
                    if (obj.RemoteFlag != 0)
                    {
                        continue;
                    }

                    // A DataLen of 3 takes the first three bytes; a DataLen of 12 is capped and
                    // takes all eight.
                    var payloadLength = Math.Min(obj.DataLen, (byte)8);
                    FrameReceived?.Invoke(
                        this,
                        new CanFrame(
                            obj.Id,
                            obj.ExternFlag != 0,
                            obj.Data.Take(payloadLength).ToArray(),
                            DateTime.Now));
                }
            }
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // Errors after cancellation is requested are swallowed by the filter; otherwise the
            // message is reported and the loop ends, while IsOpen stays true until Close.
            ReceiveError?.Invoke(this, exception.Message);
        }
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        _cts?.Cancel();
        // Waits up to 300 ms for the loop to observe the cancelled token before the channel is
        // reset and the device closed.
        _receiveTask?.Wait(300);
        ControlCanNative.VCI_ResetCAN(ControlCanNative.VciUsbCan2, _deviceIndex, _channelIndex);
        ControlCanNative.VCI_CloseDevice(ControlCanNative.VciUsbCan2, _deviceIndex);
        _cts?.Dispose();
        _cts = null;
        IsOpen = false;
    }

    public void Dispose()
    {
        Close();
    }
}
