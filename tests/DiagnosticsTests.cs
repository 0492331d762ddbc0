/*
 * Tests the diagnostics output. These tests check every line of a report window and the session
 * file, how frame reports classify the bound from the host's CPU and GPU shares, and how
 * rate-limited logging drops repeated keys. The shares are shared host state, so the test that
 * changes them sets them back to 0.6 and 0.9 in finally.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PerformanceTrafficControl.Core;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class DiagnosticsTests(PluginFixture plugin)
{
    [Fact]
    public void AReportWindowWritesEveryLineAndTheSessionFile()
    {
        plugin.EnterLevel();
        plugin.TakeLog();
        plugin.Host.Run(5.1f, 60f);
        string log = plugin.TakeLog();

        // At 60 fps a frame takes 16.67 ms. With the host's shares of 0.6 and 0.9 that gives 10.00
        // ms of CPU and 15.00 ms of GPU, so the report names GPU as the bound.
        Assert.Matches(@"\[PTC_DIAG_FRAME\] Window=5\.0s Frames=30\d FPS=60\.0 FrameMs=16\.67/16\.67/16\.67 CPUms=10\.00/10\.00/10\.00 GPUms=15\.00/15\.00/15\.00 Bound=GPU", log);
        // Two of the three fog spheres are playing, which matches the level's setup.
        Assert.Matches(@"\[PTC_DIAG_FOG\] .*Volume=160x90x64 .*FogSpheres=2 Handlers=2/3 .*Calls=30\d/", log);
        // Three of the four features, with 100 instances each, give 300 vegetation instances.
        Assert.Matches(@"\[PTC_DIAG_IRF\] Components=3/4 VegetationInstances=300 SampleFrames=1\d ", log);
        Assert.Contains("[PTC_DIAG_OPT] Mode=Combined", log);
        string session = Directory.GetFiles(Path.Combine(plugin.Root, "PerformanceTrafficControl", "Diagnostics")).Single();
        Assert.Contains("[PTC_DIAG_IRF] Components=3/4", File.ReadAllText(session));
        plugin.LeaveLevel();
    }

    [Fact]
    public void FrameReportsNameTheBoundAndThe95thPercentile()
    {
        // A 2-second report interval means each 2.1-second run in LastFrame produces at least one
        // frame report.
        using var interval = plugin.Set("Diagnostics.Native", "ReportIntervalSeconds", 2f);
        plugin.EnterLevel();
        try
        {
            // CPU 0.9 against GPU 0.6 names CPU, 0.8 against 0.85 is Mixed, and a GPU share of 0
            // gives Unknown.
            Assert.Equal("Bound=CPU", LastFrame(0.9, 0.6).Groups[2].Value);
            Assert.Equal("Bound=Mixed", LastFrame(0.8, 0.85).Groups[2].Value);
            Assert.Equal("Bound=Unknown", LastFrame(0.6, 0).Groups[2].Value);

            Assert.EndsWith("/16.67/100.00", LastFrame(0.6, 0.9, () =>
            {
                // One frame in fifty takes 100 ms, which is 6 of 300 frames or 2%. That is too few
                // to move the 95th percentile off 16.67, but the last figure reaches 100.00.
                for (int frame = 1; frame <= 300; frame++) plugin.Host.Frame(frame % 50 == 0 ? 0.1f : 1f / 60f);
            }).Groups[1].Value);
        }
        finally
        {
            (plugin.Host.CpuShare, plugin.Host.GpuShare) = (0.6, 0.9);
            plugin.LeaveLevel();
        }
    }

    [Fact]
    public void RateLimitedLinesAreDroppedUntilTheLimitsClear()
    {
        plugin.TakeLog();
        // No time passes between these calls. The second line reuses the key within 60 seconds and
        // is dropped, the third has its own key, and ClearRateLimits lets the first key log again.
        TrafficControlLog.InfoRateLimited("test:key", "first line", 60f);
        TrafficControlLog.InfoRateLimited("test:key", "second line", 60f);
        TrafficControlLog.InfoRateLimited("test:other", "third line", 60f);
        TrafficControlLog.ClearRateLimits();
        TrafficControlLog.InfoRateLimited("test:key", "fourth line", 60f);

        string log = plugin.TakeLog();
        Assert.DoesNotContain("second line", log);
        Assert.Equal(3, Regex.Matches(log, "(first|third|fourth) line").Count);
    }

    /// <summary>
    /// The first run at the new shares flushes frames measured under the old ones, and its log is
    /// discarded. The returned match comes from the last frame report of the measured run, with
    /// FrameMs in group 1 and the bound in group 2.
    /// </summary>
    private Match LastFrame(double cpuShare, double gpuShare, System.Action frames = null)
    {
        (plugin.Host.CpuShare, plugin.Host.GpuShare) = (cpuShare, gpuShare);
        plugin.Host.Run(2.1f, 60f);
        plugin.TakeLog();
        (frames ?? (() => plugin.Host.Run(2.1f, 60f)))();
        return Regex.Matches(plugin.TakeLog(), @"\[PTC_DIAG_FRAME\] .*FrameMs=(\S+) .*(Bound=\w+)").Last();
    }
}
