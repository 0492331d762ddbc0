/*
 * Checks the module host. Plugin load must initialize six modules and register one runtime
 * component. One level entry and exit must reach each module once and reset pressure. A module
 * that keeps throwing must be dropped without stopping the others. The failure test builds its own
 * host from a separate config file under the fixture root, so the shared plugin is left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class LoadTests(PluginFixture plugin)
{
    [Fact]
    public void LoadInitializesEveryModuleAndRegistersTheRuntimeDriver()
    {
        Assert.Equal(6, Regex.Matches(plugin.LoadLog, "Module initialized: ").Count);
        Assert.DoesNotContain("initialization failed", plugin.LoadLog);
        Assert.Contains("runtime driver registered.", plugin.LoadLog);
        Assert.Single(plugin.Host.Plugin.Components);
    }

    [Fact]
    public void EnteringAndLeavingALevelReachesEveryModuleOnce()
    {
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 3);
        plugin.TakeLog();
        plugin.EnterLevel();
        plugin.Host.Run(1f, 60f);
        // Both optimization runtimes must be active while the level runs at forced Critical, and
        // inactive after leaving.
        Assert.True(Optimization.VegetationOptimizationRuntime.Active);
        Assert.True(Optimization.FogOptimizationRuntime.Active);
        plugin.LeaveLevel();
        plugin.Host.Run(1f, 60f);

        string log = plugin.TakeLog();
        Assert.Single(Regex.Matches(log, "Level runtime entered."));
        Assert.Single(Regex.Matches(log, "Level runtime exited"));
        Assert.Single(Regex.Matches(log, @"\[PTC_DIAG\] Native diagnostics started"));
        Assert.Single(Regex.Matches(log, @"\[PTC_DIAG_FRAME\] FINAL"));
        // Leaving the level must drop pressure from Critical back to Normal and log the reason.
        Assert.Matches(@"Pressure Critical -> Normal\. .* Reason=level exited\.", log);
        Assert.False(Optimization.VegetationOptimizationRuntime.Active);
        Assert.False(Optimization.FogOptimizationRuntime.Active);
    }

    [Fact]
    public void AModuleFailingFiveTimesInARowIsDisabledWhileTheOthersGoOn()
    {
        var config = new TrafficControlConfig(new ConfigFile(Path.Combine(plugin.Root, "host-test.cfg")));
        var host = new TrafficControlModuleHost(new TrafficControlModuleContext(null, config));
        // Tick 5 is the only gap in the first ten; the set stops at 10 because the module is
        // expected never to see 11 or 12.
        var failing = new Module { FailTicks = new HashSet<int> { 1, 2, 3, 4, 6, 7, 8, 9, 10 } };
        var healthy = new Module();
        host.Add(failing);
        host.Add(healthy);
        host.Initialize();
        plugin.TakeLog();

        for (int tick = 1; tick <= 12; tick++) host.Tick(tick, true);

        // Tick 5 succeeds and breaks the first streak; ticks 6 to 10 disable the module.
        Assert.Equal(10, failing.Ticks);
        Assert.Equal(12, healthy.Ticks);
        Assert.Single(Regex.Matches(plugin.TakeLog(), "Module disabled after repeated tick failures: Module."));
    }

    private sealed class Module : TrafficControlModuleBase
    {
        public HashSet<int> FailTicks { get; init; } = new();
        public int Ticks { get; private set; }
        public override string Name => "Module";
        public override void Initialize(TrafficControlModuleContext context) { }

        /// <summary>
        /// Failures are keyed on how many times Tick has been called, not on the now value the host
        /// passes in.
        /// </summary>
        public override void Tick(float now, bool isInLevel)
        {
            Ticks++;
            if (FailTicks.Contains(Ticks)) throw new InvalidOperationException("fault " + Ticks);
        }
    }
}
