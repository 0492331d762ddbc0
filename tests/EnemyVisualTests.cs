/*
 * Drives a loaded level through a forced pressure change. While pressure lasts it expects enemy
 * visuals to be reduced, and afterward put back: shadows and skin quality on live enemies, ragdoll
 * and decay settings on newly dead ones. A second test swaps the reported graphics vendor and
 * device strings and checks whether configuring the enemy-visual runtime logs the GPU detection
 * line. Both tests share the plugin fixture, so every setting is scoped with using and the device
 * strings are restored in finally.
 */
using System;
using System.Linq;
using Enemies;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Optimization;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PerformanceTrafficControl.Tests;

[Collection("Plugin")]
public sealed class EnemyVisualTests(PluginFixture plugin)
{
    [Fact]
    public void UnderPressureShadowsRagdollsDecayAndSkinsAreReducedThenRestored()
    {
        using var enabled = plugin.Set("Performance.EnemyVisuals", "Enabled", true);
        using var ragdolls = plugin.Set("Performance.EnemyVisuals", "MaximumRagdollsUnderPressure", 1);
        using var decay = plugin.Set("Performance.EnemyVisuals", "CorpseDecaySecondsUnderPressure", 0.2f);
        using var skin = plugin.Set("Performance.EnemyVisuals", "ModelSkinQualityUnderPressure", 2);
        // The level is entered at forced level 1, so switching to 2 (logged as High) on the next
        // frame is what turns pressure mode on.
        using var forced = plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 1);
        var level = plugin.EnterLevel();
        EnemyAgent striker = level.Enemies[1];
        // Data id 21 marks the enemy that the test expects to keep its shadows, its ragdoll and
        // its own 20-second decay.
        level.Enemies[0].EnemyDataID = 21;
        // Discards the log gathered so far, so the later match sees only the pressure-switch
        // frame.
        plugin.TakeLog();
        plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 2);
        plugin.Host.Frame(1f / 60f);

        Assert.Matches(@"\[EnemyVisuals\] Pressure mode enabled. Level=High FPS=\S+ ActiveEnemies=2 Ragdolls=0/1.", plugin.TakeLog());
        Assert.Equal(ShadowCastingMode.Off, Renderer(striker).shadowCastingMode);
        Assert.Equal(SkinQuality.Bone2, Skin(striker).quality);
        Assert.Equal(ShadowCastingMode.On, Renderer(level.Enemies[0]).shadowCastingMode);

        ES_Dead first = level.Kill(level.Enemies[2]);
        ES_Dead second = level.Kill(striker);
        ES_Dead shadow = level.Kill(level.Enemies[0], 20f);
        // With one ragdoll allowed, the first kill gets none, while the striker and the id-21
        // enemy both keep theirs.
        Assert.Equal((false, true, true), (first.RagdollEnabled, second.RagdollEnabled, shadow.RagdollEnabled));
        Assert.Equal((1f, 1f, 20f), (first.DecayDuration, second.DecayDuration, shadow.DecayDuration));

        plugin.Set("Diagnostics.Benchmark", "ForcedPressureLevel", 1);
        plugin.Host.Frame(1f / 60f);
        Assert.Contains("[EnemyVisuals] Pressure mode disabled; cached shadow modes restored.", plugin.TakeLog());
        Assert.Equal((ShadowCastingMode.On, SkinQuality.Auto), (Renderer(striker).shadowCastingMode, Skin(striker).quality));
        plugin.LeaveLevel();
    }

    [Theory]
    [InlineData("NVIDIA Corporation", "NVIDIA GeForce RTX 4080", false)]
    [InlineData("ATI Technologies Inc.", "Graphics Device", true)]
    [InlineData("Stand-in", "AMD Radeon RX 7800", true)]
    public void ShadowSuppressionIsOffOnlyForWholeWordAmdDevices(string vendor, string device, bool amd)
    {
        (string vendorBefore, string deviceBefore) = (SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName);
        var config = new TrafficControlConfig(plugin.Host.Plugin.Config);
        try
        {
            (SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName) = (vendor, device);
            plugin.TakeLog();
            EnemyVisualRuntime.Configure(config);
            Assert.Equal(amd, plugin.TakeLog().Contains("AMD GPU detected"));
        }
        finally
        {
            (SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName) = (vendorBefore, deviceBefore);
            // Configure runs again with the real strings so later tests see the host's actual
            // device.
            EnemyVisualRuntime.Configure(config);
        }
    }

    /// <summary>
    /// Searches inactive children too and takes the first renderer that is not skinned; First
    /// throws if none exists.
    /// </summary>
    private static Renderer Renderer(EnemyAgent enemy) =>
        enemy.GetComponentsInChildren<Renderer>(true) is var renderers ? Enumerable.Range(0, renderers.Length).Select(i => renderers[i]).First(r => r is not SkinnedMeshRenderer) : null;

    private static SkinnedMeshRenderer Skin(EnemyAgent enemy) => enemy.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
}
