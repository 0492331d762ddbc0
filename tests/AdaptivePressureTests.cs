/*
 * Tests how the adaptive performance module learns a baseline frame rate and raises and lowers
 * pressure levels. One test runs the whole plugin in a level. The others use Driver, which owns a
 * single module with its own config file and feeds it quarter-second samples by advancing Unity's
 * time statics. All these tests share static state (TrafficControlPerformance, Time, Screen and
 * Application), and the Plugin collection keeps xUnit from running them in parallel with the other
 * plugin tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;
using PerformanceTrafficControl.Performance;
using UnityEngine;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class AdaptivePressureTests(PluginFixture plugin)
{
    [Fact]
    public void ASteadyRateLearnsABaselineThenAHalvedRateIsCriticalAndRecoveryStepsDown()
    {
        // Starts with no learned baseline, so the 40 seconds at 60 fps below have to learn one
        // from nothing.
        plugin.Set("Performance", "ResetLearnedBaseline", true);
        var changes = new List<string>();
        Action<PerformancePressureLevel, PerformancePressureLevel> record = (previous, current) => changes.Add($"{previous}->{current}");
        TrafficControlPerformance.PressureChanged += record;
        try
        {
            plugin.EnterLevel();
            plugin.Host.Run(40f, 60f);
            // The learned baseline is saved to the plugin's config file under Root/config. It is
            // parsed with the invariant culture so that a decimal comma never breaks the parse.
            string saved = File.ReadAllText(Path.Combine(plugin.Root, "config", PluginInfo.Guid + ".cfg"));
            Assert.InRange(float.Parse(Regex.Match(saved, @"LearnedBaselineFps = (\S+)").Groups[1].Value, CultureInfo.InvariantCulture), 59.5f, 60.5f);
            // A steady rate while the baseline is being learned must never change the pressure
            // level.
            Assert.Empty(changes);

            // Thirty frames per second is half of the 60 fps baseline, and five seconds of it must
            // reach Critical.
            plugin.Host.Run(5f, 30f);
            Assert.Equal(PerformancePressureLevel.Critical, TrafficControlPerformance.Level);
            plugin.Host.Run(20f, 60f);
            // Recovery steps down one level at a time, Critical to High to Normal, instead of
            // jumping straight back to Normal.
            Assert.Equal(new[] { "Normal->Critical", "Critical->High", "High->Normal" }, changes);
        }
        finally
        {
            TrafficControlPerformance.PressureChanged -= record;
            plugin.LeaveLevel();
        }
    }

    [Fact]
    public void OnlyStableWindowsCountAndTheBaselineIsTheir65thPercentile()
    {
        var module = new Driver(plugin.Root);
        // The Driver constructor has already fed 21 samples at 60 fps. These 64 single samples
        // alternate between 40 and 72, so no window of them is steady enough to count.
        for (int sample = 0; sample < 64; sample++) module.Samples(1, sample % 2 == 0 ? 40f : 72f);
        // Eleven steady windows of eight samples are still too few, so the baseline stays 0 after
        // them.
        foreach (float fps in new[] { 72f, 72f, 68f, 68f, 64f, 64f, 60f, 60f, 56f, 56f, 52f }) module.Samples(8, fps);
        Assert.Equal(0f, TrafficControlPerformance.LearnedBaselineFps);

        // The twelfth steady window completes the set. Sorted, the twelve windows are 52, 52, 56,
        // 56, 60, 60, 64, 64, 68, 68, 72, 72, and the 65th percentile lands on 64.
        module.Samples(8, 52f);
        Assert.Equal(64f, TrafficControlPerformance.LearnedBaselineFps, 0.01f);
        module.Exit();
    }

    [Fact]
    public void OnceLearnedTheBaselineOnlyRisesBySmallSteps()
    {
        var module = new Driver(plugin.Root);
        // Ninety-six samples make twelve steady windows at 60, so the baseline becomes 60.
        module.Samples(96, 60f);
        Assert.Equal(60f, TrafficControlPerformance.LearnedBaselineFps, 0.01f);

        float previous = 60f;
        for (int window = 0; window < 12; window++)
        {
            module.Samples(8, 80f);
            // Each window at 80 may raise the baseline by at most 0.5.
            Assert.InRange(TrafficControlPerformance.LearnedBaselineFps - previous, 0f, 0.5f);
            previous = TrafficControlPerformance.LearnedBaselineFps;
        }

        Assert.True(previous > 60f);
        // Twenty-four windows at 56 must not lower a learned baseline.
        module.Samples(8 * 24, 56f);
        Assert.True(TrafficControlPerformance.LearnedBaselineFps >= previous);
        module.Exit();
    }

    [Fact]
    public void ASavedBaselineLoadsForTheSameGraphicsAndIsRelearnedForNewOnes()
    {
        // Both Drivers share one unique file, so the second one loads what the first one saved.
        string file = "profile-" + Guid.NewGuid().ToString("N");
        var learning = new Driver(plugin.Root, file);
        learning.Samples(96, 60f);
        learning.Exit();

        var next = new Driver(plugin.Root, file);
        Assert.Equal(60f, TrafficControlPerformance.LearnedBaselineFps, 0.01f);
        int width = Screen.width;
        // A new screen width changes the graphics fingerprint, so the saved baseline no longer
        // applies and is cleared in both the runtime value and the config. Screen is static, so
        // the width is restored in finally.
        Screen.width = 1280;
        try
        {
            next.Samples(40, 60f);
            Assert.Equal(0f, TrafficControlPerformance.LearnedBaselineFps);
            Assert.Equal(0f, next.Config.LearnedBaselineFps.Value);
            Assert.Contains("Screen=1280x1080", next.Config.LearnedProfileFingerprint.Value);
        }
        finally
        {
            Screen.width = width;
            next.Exit();
        }
    }

    [Fact]
    public void ResettingTheLearnedBaselineIsOneShot()
    {
        var module = new Driver(plugin.Root);
        module.Samples(96, 60f);
        // Setting the flag clears the baseline and the fingerprint and flips the flag back to
        // false immediately, with no tick in between.
        module.Config.ResetLearnedBaseline.Value = true;

        Assert.False(module.Config.ResetLearnedBaseline.Value);
        Assert.Equal(0f, TrafficControlPerformance.LearnedBaselineFps);
        Assert.Equal(0f, module.Config.LearnedBaselineFps.Value);
        Assert.Equal(string.Empty, module.Config.LearnedProfileFingerprint.Value);
        module.Exit();
    }

    [Fact]
    public void AForcedLevelOverridesTheRateAndStopsSampling()
    {
        var module = new Driver(plugin.Root);
        module.Samples(96, 60f);
        // Forced level 1 holds Normal and stops sampling, so 30 fps samples leave the smoothed
        // rate at 60. Forced level 3 gives Critical after a single tick.
        module.Config.BenchmarkForcedPressureLevel.Value = 1;
        module.Samples(20, 30f);
        Assert.Equal(PerformancePressureLevel.Normal, TrafficControlPerformance.Level);
        Assert.Equal(60f, TrafficControlPerformance.SmoothedFps, 0.01f);

        module.Config.BenchmarkForcedPressureLevel.Value = 3;
        module.Samples(1, 60f);
        Assert.Equal(PerformancePressureLevel.Critical, TrafficControlPerformance.Level);
        module.Exit();
    }

    [Fact]
    public void UnfocusedAndOutOfRangeSamplesAreDropped()
    {
        var module = new Driver(plugin.Root);
        module.Samples(96, 60f);
        // Samples taken while the window is unfocused are dropped, and so are samples at 600 fps.
        // Focus is restored in finally because Application is shared static state.
        Application.isFocused = false;
        try { module.Samples(20, 30f); }
        finally { Application.isFocused = true; }
        module.Samples(20, 600f);
        Assert.Equal(PerformancePressureLevel.Normal, TrafficControlPerformance.Level);
        Assert.Equal(60f, TrafficControlPerformance.SmoothedFps, 0.01f);

        // Six samples at 30 fps are enough to reach Critical from a 60 fps baseline.
        module.Samples(6, 30f);
        Assert.Equal(PerformancePressureLevel.Critical, TrafficControlPerformance.Level);
        module.Exit();
    }

    /// <summary>
    /// The module in a level of its own, ticked once a quarter second so that, after its warmup,
    /// every tick is one sample of the given rate.
    /// </summary>
    private sealed class Driver
    {
        private readonly AdaptivePerformanceModule _module = new();

        public Driver(string root, string file = null)
        {
            // Each Driver writes its own config file under the given root, with a random name
            // unless the caller supplies one.
            Config = new TrafficControlConfig(new ConfigFile(Path.Combine(root, (file ?? Guid.NewGuid().ToString("N")) + ".cfg")));
            _module.Initialize(new TrafficControlModuleContext(null, Config));
            _module.OnLevelEntered();
            // Twenty-one samples at 60 fps serve as warm-up, so later calls to Samples count from
            // a settled module.
            Samples(21, 60f);
        }

        public TrafficControlConfig Config { get; }

        public void Samples(int count, float fps)
        {
            for (int i = 0; i < count; i++)
            {
                // Adds a quarter second's worth of frames at the given rate, truncated toward
                // zero: 60 fps adds 15 frames, while 30 fps adds 7, because 7.5 is truncated.
                Time.frameCount += (int)(fps / 4f);
                Time.realtimeSinceStartup += 0.25f;
                Time.unscaledTime += 0.25f;
                // The module is ticked with the unscaled time after all three clocks have advanced
                // by the same 0.25 s.
                _module.Tick(Time.unscaledTime, true);
            }
        }

        public void Exit() => _module.OnLevelExited();
    }
}
