/*
 * Console start: opens the adapter in listen-only mode, keeps every received frame in one trace,
 * prints the frames that pass the filter, and answers the commands read from standard input.
 */
using System.Globalization;
using BmsMonitor.App.Can;

namespace BmsMonitor.App;

internal static class Program
{
    private const string Usage = "用法：BmsMonitor.App [设备索引] [通道索引] [波特率 250K|500K]，默认 0 0 250K";
    private const string Commands = "命令：filter 文本 | list | clear | save 文件 | save-grouped 文件 | quit";

    private static int Main(string[] args)
    {
        var baudRates = Enum.GetValues<CanBaudRate>().ToDictionary(rate => rate.ToDisplayText(), StringComparer.OrdinalIgnoreCase);
        // Missing arguments default to device 0, channel 0 and 250K. The rate is matched on its
        // display text ignoring case, so 250k works too. More than three arguments, a negative or
        // non-numeric index, or an unknown rate prints the usage text and exits with 1.
        if (args.Length > 3
            || !uint.TryParse(args.ElementAtOrDefault(0) ?? "0", out var deviceIndex)
            || !uint.TryParse(args.ElementAtOrDefault(1) ?? "0", out var channelIndex)
            || !baudRates.TryGetValue(args.ElementAtOrDefault(2) ?? "250K", out var baudRate))
        {
            Console.WriteLine(Usage);
            return 1;
        }

        // Frames arrive on the receive thread, so the trace is only touched under this lock.
        var sync = new object();
        var trace = new CanTraceBuffer();
        CanIdFilter.TryParse("", out var filter);
        ICanReceiver receiver = new ControlCanReceiver();
        // The trace keeps every frame, and only the console line is filtered. The handler reads
        // the captured filter variable, so a filter command applies to the next frame printed.
        receiver.FrameReceived += (_, frame) =>
        {
            lock (sync) trace.Add(frame);
            if (filter.Matches(frame.Id))
                Console.WriteLine($"{frame.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}  0x{frame.IdText}  {frame.FrameType}  {CanMessageRow.Classify(frame.Id)}  {frame.Dlc}  {frame.DataText}");
        };
        // Exceptions thrown by the frame handler are reported here instead of stopping reception.
        receiver.ReceiveError += (_, message) => Console.WriteLine($"接收错误：{message}");
        try
        {
            // A failed device open or channel initialisation throws. The message is printed and
            // the program exits with 1 without reading commands.
            receiver.Open(deviceIndex, channelIndex, baudRate);
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
            return 1;
        }

        Console.WriteLine(Commands);
        while (Console.ReadLine() is { } line)
        {
            // At most two parts, so a file name after save may contain spaces. A blank line yields
            // one empty part and falls to the default branch.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
            var argument = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "filter":
                    // A refused text keeps the previous filter rather than matching everything.
                    if (CanIdFilter.TryParse(argument, out var parsed)) filter = parsed;
                    else Console.WriteLine("过滤条件无效，仍使用原过滤条件。");
                    break;
                case "list":
                    foreach (var row in Rows())
                        Console.WriteLine($"0x{row.IdText}  {row.FrameType}  {row.Category}  {row.Dlc}  {row.DataText}  {row.Count}  {row.IntervalText}");
                    break;
                case "clear":
                    lock (sync) trace.Clear();
                    break;
                case "save" or "save-grouped":
                    var grouped = parts[0] == "save-grouped";
                    try
                    {
                        // Serialize casts each item, so raw saves pass frames and grouped saves
                        // pass rows. An empty or unwritable path ends in the failure message, and
                        // the loop carries on.
                        File.WriteAllText(argument, CanCsv.Serialize(grouped ? Rows() : Frames(), grouped));
                        Console.WriteLine($"已保存到 {argument}。");
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine($"保存失败：{exception.Message}");
                    }
                    break;
                case "quit":
                    receiver.Close();
                    return 0;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }
        // End of input closes the receiver just as quit does.
        receiver.Close();
        return 0;

        // Rows are snapshotted under the lock, so printing or saving after it never sees counts
        // still changing on the receive thread.
        List<CanMessageRow> Rows()
        {
            lock (sync) return trace.Messages.Where(row => filter.Matches(row.Id)).Select(row => row.Snapshot()).ToList();
        }

        // Copies the filtered frames under the lock so the caller can enumerate them while new
        // frames arrive.
        List<CanFrame> Frames()
        {
            lock (sync) return trace.Frames.Where(frame => filter.Matches(frame.Id)).ToList();
        }
    }
}
