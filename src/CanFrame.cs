/*
 * Immutable CAN frame record whose computed properties format the ID and payload for display.
 */
using System.Linq;

namespace BmsMonitor.App.Can;

public sealed record CanFrame(
    uint Id,
    bool IsExtended,
    byte[] Data,
    DateTime Timestamp)
{
    /// <summary>
    /// Extended IDs pad to eight hex digits and standard IDs to three, so 0x1A gives "01A".
    /// </summary>
    public string IdText => IsExtended ? $"{Id:X8}" : $"{Id:X3}";

    public string FrameType => IsExtended ? "扩展帧" : "标准帧";

    public int Dlc => Data.Length;

    public string DataText => string.Join(" ", Data.Select(static value => value.ToString("X2")));
}
