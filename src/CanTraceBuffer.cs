/*
 * Keeps two bounded views of incoming traffic: a newest-first list of raw frames and one summary
 * row per identifier and frame type. A dictionary gives fast lookup of those rows.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BmsMonitor.App.Can;

public sealed class CanTraceBuffer
{
    public const int Capacity = 1000;
    public ObservableCollection<CanFrame> Frames { get; } = [];
    public ObservableCollection<CanMessageRow> Messages { get; } = [];
    private readonly Dictionary<(uint Id, bool Extended), CanMessageRow> _byId = [];

    public void Add(CanFrame frame)
    {
        Frames.Insert(0, frame);
        // Frames is newest first, so removing the last item drops the oldest frame.
        if (Frames.Count > Capacity) Frames.RemoveAt(Frames.Count - 1);

        var key = (frame.Id, frame.IsExtended);
        if (_byId.TryGetValue(key, out var row)) row.Update(frame);
        else
        {
            // When a new row is needed and the list is full, the row whose last frame is oldest is
            // evicted from both the dictionary and the list, keeping them in step.
            if (Messages.Count == Capacity)
            {
                var oldest = Messages.MinBy(item => item.Timestamp)!;
                _byId.Remove((oldest.Id, oldest.IsExtended));
                Messages.Remove(oldest);
            }
            row = new CanMessageRow(frame);
            _byId.Add(key, row);
            Messages.Add(row);
        }
    }

    /// <summary>
    /// All three collections are cleared together, so the dictionary never points at rows that are
    /// no longer shown.
    /// </summary>
    public void Clear()
    {
        Frames.Clear();
        Messages.Clear();
        _byId.Clear();
    }
}
