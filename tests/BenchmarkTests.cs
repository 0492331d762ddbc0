/*
 * Tests benchmark runs started by typing at the level's terminal. The tests check the marker lines
 * written to the log, the interruption of a run by a new one, and the lines the terminal prints.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class BenchmarkTests(PluginFixture plugin)
{
    [Fact]
    public void AGardensRunStartedAtATerminalIsMarkedAndItsCompletionWrittenOnce()
    {
        var level = plugin.EnterLevel();
        plugin.TakeLog();
        level.Type("PTC_GARDENS_RUN");
        plugin.Host.Run(20f, 60f);
        // Typing the command again 20 seconds into the 115-second run, in lower case and with an
        // extra word, interrupts it with 95 seconds remaining and starts a new run marked as
        // contaminated until 95 seconds.
        level.Type("ptc_gardens_run again");
        plugin.Host.Run(140f, 60f);
        string log = plugin.TakeLog();

        Assert.Contains("[PTC_DIAG_MARKER] Scenario=DenseGardens Event=Start Duration=115.0s ContaminatedUntil=0.0s.", log);
        Assert.Contains("Event=Interrupted Elapsed=20.0s Remaining=95.0s.", log);
        Assert.Contains("Event=Start Duration=115.0s ContaminatedUntil=95.0s.", log);
        // Only the TestValid values that differ from the previous one are kept, so the log must go
        // True, False, True, False in that order.
        string[] valid = Regex.Matches(log, @"TestElapsed=(\d+)\.\d TestValid=(\w+)").Select(match => match.Groups[2].Value).ToArray();
        Assert.Equal(new[] { "True", "False", "True", "False" }, valid.Where((value, index) => index == 0 || value != valid[index - 1]));
        Assert.Equal(new[]
        {
            "[PTC BENCH] DenseGardens interrupted; its delayed fog events may still be active.",
            "[PTC BENCH] DenseGardens complete. It is now safe to move to the next chamber.",
        }, level.Terminal.OutputLines);
        plugin.LeaveLevel();
    }

    [Theory]
    [InlineData("  ptc_baseline_run now", "Scenario=BaselineService Event=Start")]
    [InlineData("PTC_GARDENS_RUNX", null)]
    [InlineData("   ", null)]
    public void OnlyTheFirstWordOfATerminalLineStartsARun(string line, string? marker)
    {
        var level = plugin.EnterLevel();
        plugin.TakeLog();
        level.Type(line);
        string log = plugin.TakeLog();
        plugin.LeaveLevel();

        if (marker == null) Assert.DoesNotContain("[PTC_DIAG_MARKER]", log);
        else Assert.Contains(marker, log);
    }
}
