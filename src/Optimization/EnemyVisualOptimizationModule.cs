/*
 * Hooks enemy visual handling into the module lifecycle: Initialize passes the config to
 * EnemyVisualRuntime and then applies the Harmony patches in EnemyVisualPatches, and level enter
 * and exit events are forwarded to the runtime.
 */
using HarmonyLib;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;

namespace PerformanceTrafficControl.Optimization;

internal sealed class EnemyVisualOptimizationModule : TrafficControlModuleBase
{
    public override string Name => "Adaptive enemy visual optimization";

    public override void Initialize(TrafficControlModuleContext context)
    {
        EnemyVisualRuntime.Configure(context.Config);
        context.Harmony.PatchAll(typeof(EnemyVisualPatches));
    }

    public override void OnLevelEntered()
    {
        EnemyVisualRuntime.OnLevelEntered();
    }

    public override void OnLevelExited()
    {
        EnemyVisualRuntime.OnLevelExited();
    }
}
