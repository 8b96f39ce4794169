/*
 * Maps each supported CanBaudRate to a USBCAN-II timing byte pair and to a short label;
 * ControlCanReceiver.Open uses both.
 */
using System;

namespace BmsMonitor.App.Can;

internal static class CanBaudRateExtensions
{
    /// <summary>
    /// USBCAN-II 波特率定时器参数。
    /// </summary>
    internal static (byte Timing0, byte Timing1) ToTiming(this CanBaudRate baudRate)
    {
        // Any other value, such as a cast (CanBaudRate)2, reaches the discard arm and throws
        // ArgumentOutOfRangeException.
        return baudRate switch
        {
            CanBaudRate.Kbps250 => (0x01, 0x1C),
            CanBaudRate.Kbps500 => (0x00, 0x1C),
            _ => throw new ArgumentOutOfRangeException(nameof(baudRate), baudRate, "不支持的 CAN 波特率。")
        };
    }

    internal static string ToDisplayText(this CanBaudRate baudRate)
    {
        return baudRate switch
        {
            CanBaudRate.Kbps250 => "250K",
            CanBaudRate.Kbps500 => "500K",
            _ => throw new ArgumentOutOfRangeException(nameof(baudRate), baudRate, "不支持的 CAN 波特率。")
        };
    }
}
