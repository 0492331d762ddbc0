/*
 * Plugs the volumetric fog runtime into the module system. It configures the runtime before
 * applying its Harmony patches, so patched code never runs unconfigured. It then forwards
 * per-frame ticks and level enter and exit events to the runtime unchanged.
 */
using HarmonyLib;
using PerformanceTrafficControl.Modules;

namespace PerformanceTrafficControl.Optimization;

internal sealed class FogOptimizationModule : TrafficControlModuleBase
{
    public override string Name => "Adaptive volumetric fog traffic control";

    public override void Initialize(TrafficControlModuleContext context)
    {
        FogOptimizationRuntime.Configure(context.Config);
        context.Harmony.PatchAll(typeof(FogOptimizationPatches));
    }

    public override void Tick(float now, bool isInLevel)
    {
        FogOptimizationRuntime.Tick(now, isInLevel);
    }

    public override void OnLevelEntered()
    {
        FogOptimizationRuntime.OnLevelEntered();
    }

    public override void OnLevelExited()
    {
        FogOptimizationRuntime.OnLevelExited();
    }
}
