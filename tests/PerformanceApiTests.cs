/*
 * Exercises the public performance API during a level at forced Critical and then High pressure.
 * It covers the physics, visual-spawn and audio budgets and the PressureChanged event. A throwing
 * subscriber is registered first to show that the later one is still notified and that the failure
 * is logged. Handlers are removed and the level is left in finally, because the event is static
 * and outlives the test.
 */
using System;
using System.Collections.Generic;
using PerformanceTrafficControl.Api;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class PerformanceApiTests(PluginFixture plugin)
{
    [Fact]
    public void BudgetsFollowTheLevelAndEverySubscriberHearsOfChanges()
    {
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 3);
        var seen = new List<PerformancePressureLevel>();
        Action<PerformancePressureLevel, PerformancePressureLevel> throwing = (_, _) => throw new InvalidOperationException("subscriber fault");
        Action<PerformancePressureLevel, PerformancePressureLevel> record = (_, current) => seen.Add(current);
        TrafficControlPerformance.PressureChanged += throwing;
        TrafficControlPerformance.PressureChanged += record;
        try
        {
            plugin.TakeLog();
            plugin.EnterLevel();
            Assert.Equal(new[] { PerformancePressureLevel.Critical }, seen);
            Assert.Contains("A performance pressure subscriber failed: subscriber fault", plugin.TakeLog());

            plugin.Host.Frame(1f / 60f);
            // The Critical physics budget is 24: asking for 25 at once fails outright, while Claim
            // grants the 24 that remain.
            Assert.False(TrafficControlPerformance.TryConsumePhysicsQueries(25));
            Assert.Equal(24, TrafficControlPerformance.ClaimPhysicsQueries(30));
            // The denied count of 31 is the 25 refused by the failed try plus the 6 that Claim
            // could not grant.
            Assert.Equal(31, TrafficControlPerformance.DeniedPhysicsQueries);
            Assert.True(TrafficControlPerformance.TryConsumePhysicsQueries(100, essential: true));
            Assert.True(TrafficControlPerformance.TryConsumeVisualSpawn(3));
            Assert.False(TrafficControlPerformance.TryConsumeVisualSpawn());

            // Audio allows one use per key per window and three distinct keys. Essential calls
            // bypass both limits, and a quarter second later key a is allowed again.
            Assert.True(TrafficControlPerformance.TryConsumeAudio("a"));
            Assert.False(TrafficControlPerformance.TryConsumeAudio("a"));
            Assert.True(TrafficControlPerformance.TryConsumeAudio("b"));
            Assert.True(TrafficControlPerformance.TryConsumeAudio("c"));
            Assert.False(TrafficControlPerformance.TryConsumeAudio("d"));
            Assert.True(TrafficControlPerformance.TryConsumeAudio("d", essential: true));
            plugin.Host.Run(0.25f, 60f);
            Assert.True(TrafficControlPerformance.TryConsumeAudio("a"));

            plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 2);
            plugin.Host.Frame(1f / 60f);
            // At High, the physics budget rises to 48.
            Assert.Equal(48, TrafficControlPerformance.ClaimPhysicsQueries(100));
            plugin.LeaveLevel();
            Assert.Equal(0, TrafficControlPerformance.DeniedPhysicsQueries);
            Assert.Equal(new[] { PerformancePressureLevel.Critical, PerformancePressureLevel.High, PerformancePressureLevel.Normal }, seen);
        }
        finally
        {
            TrafficControlPerformance.PressureChanged -= throwing;
            TrafficControlPerformance.PressureChanged -= record;
            plugin.LeaveLevel();
        }
    }
}
