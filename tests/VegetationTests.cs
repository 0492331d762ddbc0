/*
 * Checks vegetation optimization under forced pressure. Hidden instanced vegetation updates less
 * often and loses draw distance and wind, while non-vegetation features keep their full rate, and
 * descriptor values are restored when pressure ends. Feature indices follow the fixture level: 0
 * plant, 1 grass, 2 fern, 3 cable.
 */
using IRF;
using PerformanceTrafficControl.Optimization;
using UnityEngine;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class VegetationTests(PluginFixture plugin)
{
    [Fact]
    public void UnderHighPressureHiddenVegetationIsThrottledAndDescriptorsComeBack()
    {
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 2);
        var level = plugin.EnterLevel();
        InstancedRenderFeature plant = level.Features[0], grass = level.Features[1], cable = level.Features[3];
        int plantLate = plant.LateUpdates, grassLate = grass.LateUpdates, cableLate = cable.LateUpdates;
        int grassRenderer = grass.Renderer.Updates, cableRenderer = cable.Renderer.Updates;
        int grassController = level.Controllers[1].Updates, cableController = level.Controllers[3].Updates;

        plugin.Host.Run(2f, 60f);

        Assert.InRange(grass.LateUpdates - grassLate, 3, 6);
        Assert.Equal(120, plant.LateUpdates - plantLate);
        Assert.InRange(grass.Renderer.Updates - grassRenderer, 9, 12);
        // Over 120 frames, grass runs LateUpdate three to six times and its renderer nine to
        // twelve times, while its controller never runs; the cable is not vegetation and runs
        // every frame.
        Assert.Equal(0, level.Controllers[1].Updates - grassController);
        Assert.Equal(120, cable.LateUpdates - cableLate);
        Assert.Equal(120, cable.Renderer.Updates - cableRenderer);
        Assert.Equal(120, level.Controllers[3].Updates - cableController);
        // At High, the grass draw distance falls from 80 to 60 and wind and turbulence go to zero,
        // while shadows stay on.
        Assert.Equal((60f, 0f, 0f, true), (grass.Descriptor.MaxDistance, grass.Descriptor.WindAmount, grass.Descriptor.TurbulenceAmount, grass.Descriptor.CastShadows));
        Assert.Equal(80f, cable.Descriptor.MaxDistance);

        plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 1);
        plugin.Host.Frame(1f / 60f);
        Assert.Equal((80f, 1f, 0.5f), (grass.Descriptor.MaxDistance, grass.Descriptor.WindAmount, grass.Descriptor.TurbulenceAmount));
        plugin.LeaveLevel();
    }

    [Fact]
    public void RemoteZonesCameraMovesAndFrozenAnimationSetTheSchedule()
    {
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 2);
        var level = plugin.EnterLevel();
        InstancedRenderFeature grass = level.Features[1], fern = level.Features[2];
        plugin.Host.Run(0.5f, 60f);
        int grassLate = grass.LateUpdates, fernLate = fern.LateUpdates;
        plugin.Host.Run(4f, 60f);
        // After a half-second warm-up, 240 frames give grass seven to nine late updates and fern
        // one to three, and a frozen renderer is handed a zero delta.
        Assert.InRange(grass.LateUpdates - grassLate, 7, 9);
        Assert.InRange(fern.LateUpdates - fernLate, 1, 3);
        Assert.Equal(0f, grass.Renderer.LastDeltaTime);

        int rendered = grass.Renderer.Updates;
        for (int frame = 1; frame <= 30; frame++)
        {
            level.Camera.transform.position = new Vector3(frame, 0f, 0f);
            plugin.Host.Frame(1f / 60f);
        }
        // Moving the camera on every frame makes the grass renderer update on each of the 30
        // frames.
        Assert.Equal(30, grass.Renderer.Updates - rendered);

        using (plugin.Set("Performance.Vegetation", "FreezeAnimationUnderPressure", false))
        {
            plugin.Host.Run(1f, 60f);
            // With freezing off, the throttled renderer is handed about 0.2 s, close to twelve
            // 1/60 s frames.
            Assert.InRange(grass.Renderer.LastDeltaTime, 0.15f, 0.25f);
        }
        plugin.LeaveLevel();
    }

    [Fact]
    public void ValuesChangedBySomeoneElseAreNeitherOverwrittenNorRestored()
    {
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 3);
        var level = plugin.EnterLevel();
        level.Features[0].Descriptor.MaxDistance = 50f;
        level.Volume.FogAACount = 3;
        using (plugin.Set("Performance.Vegetation", "CriticalDistanceScale", 0.4f))
        {
            plugin.Host.Run(0.5f, 60f);
            // At Critical with scale 0.4, grass gets 80 times 0.4 = 32, while the plant distance
            // and fog AA count set from outside stay untouched.
            Assert.Equal((50f, 32f, 3), (level.Features[0].Descriptor.MaxDistance, level.Features[1].Descriptor.MaxDistance, level.Volume.FogAACount));
        }

        plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 1);
        plugin.Host.Frame(1f / 60f);
        // Back at Normal, only the values this code changed are restored: grass to 80 and blur
        // samples to 4, while the outside values 50 and 3 remain.
        Assert.Equal((50f, 80f, 3, 4), (level.Features[0].Descriptor.MaxDistance, level.Features[1].Descriptor.MaxDistance, level.Volume.FogAACount, level.Volume.IndirectBlurSamples));
        plugin.LeaveLevel();
    }

    [Theory]
    [InlineData("IRF_Fern_Cluster", "Rocks", false, true)]
    [InlineData("IRF_Grass", "Cable_Bundle", false, false)]
    [InlineData("IRF_Rock", "Rocks", false, false)]
    [InlineData("IRF_Plant", "Plant", true, false)]
    public void VegetationIsToldByNameWithExclusionsFirst(string descriptor, string objectName, bool enemyRoot, bool vegetation)
    {
        var feature = new GameObject(objectName).AddComponent<InstancedRenderFeature>();
        feature.Descriptor = new InstancedRenderFeatureDescriptor { name = descriptor };
        feature.m_enemyRoot = enemyRoot ? new GameObject("Enemy") : null;

        // The rows show that an object name such as Cable_Bundle or an enemy root excludes a
        // feature first. Otherwise the descriptor name decides, and that name is always returned.
        Assert.Equal(vegetation, VegetationClassifier.IsVegetation(feature, out string name));
        Assert.Equal(descriptor, name);
    }
}
