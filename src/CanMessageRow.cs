/*
 * Holds the latest frame for one identifier and frame type. It counts how many frames arrived and
 * the gap since the previous one, and exposes them as bindable read-only properties.
 */
using System.ComponentModel;
using System.Globalization;

namespace BmsMonitor.App.Can;

public sealed class CanMessageRow : INotifyPropertyChanged
{
    public CanFrame Frame { get; private set; }
    public uint Id => Frame.Id;
    public bool IsExtended => Frame.IsExtended;
    public string IdText => Frame.IdText;
    public string FrameType => Frame.FrameType;
    public int Dlc => Frame.Dlc;
    public string DataText => Frame.DataText;
    public DateTime Timestamp => Frame.Timestamp;
    public long Count { get; private set; } = 1;
    public double? IntervalMilliseconds { get; private set; }
    public string IntervalText => IntervalMilliseconds?.ToString("F1", CultureInfo.InvariantCulture) ?? "—";
    public string Category => Classify(Id);
    public event PropertyChangedEventHandler? PropertyChanged;

    public CanMessageRow(CanFrame frame) => Frame = frame;

    public void Update(CanFrame frame)
    {
        // Mixing identifiers would make Count and the interval meaningless, so a mismatched frame
        // throws instead of updating.
        if (frame.Id != Id || frame.IsExtended != IsExtended)
            throw new ArgumentException("汇总报文的 ID 与帧类型必须一致。", nameof(frame));
        var interval = (frame.Timestamp - Frame.Timestamp).TotalMilliseconds;
        // A frame stamped earlier than the stored one leaves the interval null, shown as a dash.
        // For example, 10:00:00.100 after 10:00:00.000 gives 100.0.
        IntervalMilliseconds = interval >= 0 ? interval : null;
        Frame = frame;
        Count++;
        // A null property name tells bindings that every property, including the derived ones, may
        // have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// Copies the frame, count and interval into a new row with no subscribers, so later updates to
    /// this row do not reach the copy.
    /// </summary>
    public CanMessageRow Snapshot() => new(Frame) { Count = Count, IntervalMilliseconds = IntervalMilliseconds };

    /// <summary>
    /// Known identifiers map to a fixed category label, and anything else falls to the default
    /// label.
    /// </summary>
    public static string Classify(uint id) => id switch
    {
        0x140 or 0x186040F3 => "BMS 状态",
        0x150 or 0x151 or 0x153 or 0x154 => "电芯电压",
        0x156 => "温度",
        0x186140F3 => "BMS 极值",
        _ => "其他"
    };
}
