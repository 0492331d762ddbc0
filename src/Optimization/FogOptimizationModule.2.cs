using Harmony = HarmonyLib.Harmony;
using PerformanceTrafficControl.Modules;

namespace PerformanceTrafficControl.Optimization;

/// <summary>
/// Only forwards lifecycle calls to FogOptimizationRuntime; the fog patches are applied once,
/// during Initialize.
/// </summary>
internal sealed class FogOptimizationModule : TrafficControlModuleBase
{
    public override string Name => "Adaptive volumetric fog traffic control";

    public override void Initialize(TrafficControlModuleContext context)
    {
        FogOptimizationRuntime.Configure(context.Config);
        // The runtime is configured before patching so patched methods never run against an
        // unconfigured runtime.
        context.Harmony.PatchAll(typeof(FogOptimizationPatches));
    }

    public override void Tick(float now, bool isInLevel) => FogOptimizationRuntime.Tick(now, isInLevel);
    public override void OnLevelEntered() => FogOptimizationRuntime.OnLevelEntered();
    public override void OnLevelExited() => FogOptimizationRuntime.OnLevelExited();
}
