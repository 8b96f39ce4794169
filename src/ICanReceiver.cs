/*
 * Declares the two supported CAN bit rates and the receiver contract that ControlCanReceiver
 * implements.
 */
using System;

namespace BmsMonitor.App.Can;

public enum CanBaudRate
{
    Kbps250 = 0,
    Kbps500 = 1
}

public interface ICanReceiver : IDisposable
{
    bool IsOpen { get; }
    event EventHandler<CanFrame>? FrameReceived;
    event EventHandler<string>? ReceiveError;
    /// <summary>
    /// Omitting the rate selects Kbps250.
    /// </summary>
    void Open(uint deviceIndex, uint channelIndex, CanBaudRate baudRate = CanBaudRate.Kbps250);
    void Close();
}
