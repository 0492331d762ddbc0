/*
 * Connects the vegetation runtime to the module lifecycle. Initialize configures the runtime and
 * then applies VegetationOptimizationPatches, while Tick and the level enter and exit hooks
 * forward to the runtime unchanged.
 */
using HarmonyLib;
using PerformanceTrafficControl.Modules;

namespace PerformanceTrafficControl.Optimization;

internal sealed class VegetationOptimizationModule : TrafficControlModuleBase
{
    public override string Name => "Adaptive vegetation traffic control";

    public override void Initialize(TrafficControlModuleContext context)
    {
        VegetationOptimizationRuntime.Configure(context.Config);
        context.Harmony.PatchAll(typeof(VegetationOptimizationPatches));
    }

    public override void Tick(float now, bool isInLevel)
    {
        VegetationOptimizationRuntime.Tick(now, isInLevel);
    }

    public override void OnLevelEntered()
    {
        VegetationOptimizationRuntime.OnLevelEntered();
    }

    public override void OnLevelExited()
    {
        VegetationOptimizationRuntime.OnLevelExited();
    }
}
