using HarmonyLib;

namespace PerformanceTrafficControl.Optimization;

[HarmonyPatch]
internal static class FogOptimizationPatches
{
    /// <summary>
    /// Skipping CollectCommands keeps the previous fog result for the frames in between.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.CollectCommands),
        [typeof(UnityEngine.Rendering.CommandBuffer)])]
    private static bool CollectCommandsPrefix(PreLitVolume __instance)
    {
        // Returning false is the complete change. No fog function, camera-space
        // setting, local matrix, shader property, texture or synthetic command is
        // supplied by this DLL.
        return FogOptimizationRuntime.ShouldCollectCommands(__instance);
    }

    /// <summary>
    /// A new fog transition needs a fresh rebuild at once, not after the throttled interval.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnvironmentStateManager), nameof(EnvironmentStateManager.AttemptStartFogTransition),
        [typeof(uint), typeof(float), typeof(eDimensionIndex)])]
    private static void FogTransitionPostfix()
    {
        FogOptimizationRuntime.ForceNextUpdate();
    }

    /// <summary>
    /// After a resolution change the old fog result no longer matches, so the next collection is
    /// forced.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.OnResolutionChange),
        [typeof(int), typeof(int), typeof(bool)])]
    private static void ResolutionChangedPostfix()
    {
        FogOptimizationRuntime.ForceNextUpdate();
    }
}
