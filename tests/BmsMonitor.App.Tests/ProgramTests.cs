/*
 * Runs the built program as a child process fed from a frame file. The test waits until six frames
 * are printed, then scripts commands through standard input. It checks the exit code, the
 * invalid-filter message and the grouped CSV that was written.
 */
using System.Diagnostics;
using BmsMonitor.App.Can;
using Xunit;

namespace BmsMonitor.App.Tests;

public class ProgramTests
{
    [Fact]
    public async Task The_start_prints_frames_filters_and_saves_the_grouped_summary()
    {
        var frames = Path.GetTempFileName();
        var csv = Path.GetTempFileName();
        File.WriteAllLines(frames, ["140#01", "150#02", "300#03", "(0.1) 140#04", "(0.1) 150#05", "(0.2) 140#06"]);
        // The CanTraceBuffer assembly is the application itself, started through dotnet with
        // device 0, channel 0 and 250K. CONTROLCAN_FRAMES is set only in the child's environment.
        var start = new ProcessStartInfo("dotnet", [typeof(CanTraceBuffer).Assembly.Location, "0", "0", "250K"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["CONTROLCAN_FRAMES"] = frames }
        };
        using var process = Process.Start(start)!;
        var output = new List<string>();

        await Task.Run(() =>
        {
            while (output.Count(line => line.Contains("标准帧")) < 6) output.Add(process.StandardOutput.ReadLine()!);
        }).WaitAsync(TimeSpan.FromSeconds(10));
        process.StandardInput.WriteLine("filter 100-200");
        process.StandardInput.WriteLine($"save-grouped {csv}");
        // The separator-only text is refused, so 100-200 stays in force. Its message must appear
        // before quit ends the process with 0.
        process.StandardInput.WriteLine("filter ,;");
        process.StandardInput.WriteLine("quit");
        output.AddRange((await process.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10))).Split('\n'));

        Assert.True(process.WaitForExit(10000));
        Assert.Equal(0, process.ExitCode);
        Assert.Contains(output, line => line.Contains("过滤条件无效"));
        var rows = File.ReadAllLines(csv);
        // The header plus one line per ID in range: 0x140 with three frames and 0x150 with two.
        // 0x300 falls outside 100-200 and is left out.
        Assert.Equal(3, rows.Length);
        Assert.Contains(rows, row => row.Contains("\"0x140\"") && row.Contains("\"3\","));
        Assert.Contains(rows, row => row.Contains("\"0x150\"") && row.Contains("\"2\","));
    }
}
