/*
 * Forces Critical pressure and checks that the fog volume drops to minimal quality and collects
 * its commands only on a cadence. It also checks that full quality and per-frame collection return
 * when pressure falls to High.
 */
using UnityEngine.Rendering;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class FogTests(PluginFixture plugin)
{
    [Fact]
    public void UnderCriticalPressureFogCommandsFollowTheCadenceAndQualityIsRestored()
    {
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 3);
        var level = plugin.EnterLevel();
        PreLitVolume volume = level.Volume;
        Assert.Equal((1, 1, 0), (volume.FogAACount, volume.IndirectBlurSamples, volume.FogPostBlur));

        int collected = volume.CommandCollections;
        plugin.Host.Run(1f, 60f);
        // Sixty frames at Critical should give nine to twelve collections, about one every five to
        // seven frames.
        Assert.InRange(volume.CommandCollections - collected, 9, 12);

        var buffer = new CommandBuffer();
        collected = volume.CommandCollections;
        volume.OnResolutionChange(320, 180, false);
        // Five direct calls, split by a resolution change and two fog transitions, are expected to
        // yield exactly three collections.
        volume.CollectCommands(buffer);
        volume.CollectCommands(buffer);
        level.Environment.AttemptStartFogTransition(7, 5f, eDimensionIndex.Reality);
        volume.CollectCommands(buffer);
        volume.CollectCommands(buffer);
        level.Environment.AttemptStartFogTransition(8, 5f, eDimensionIndex.Reality);
        volume.CollectCommands(buffer);
        Assert.Equal(3, volume.CommandCollections - collected);

        plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 2);
        plugin.Host.Frame(1f / 60f);
        Assert.Equal((4, 4, 2), (volume.FogAACount, volume.IndirectBlurSamples, volume.FogPostBlur));
        collected = volume.CommandCollections;
        plugin.Host.Run(1f, 60f);
        // At High, every one of the sixty frames collects again.
        Assert.Equal(60, volume.CommandCollections - collected);
        plugin.LeaveLevel();
    }
}
