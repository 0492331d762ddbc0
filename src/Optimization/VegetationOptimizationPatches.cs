/*
 * Routes each lifecycle and update call of the instanced render feature, its renderer and its
 * controller through Harmony patches to VegetationOptimizationRuntime. Enable and Rebuild register
 * the feature after the original method runs. Disable and Destroy unregister it before the
 * original runs. The three update prefixes return the runtime's verdict, and a false return makes
 * Harmony skip the original method for that call.
 */
using HarmonyLib;
using IRF;

namespace PerformanceTrafficControl.Optimization;

[HarmonyPatch]
internal static class VegetationOptimizationPatches
{
    /// <summary>
    /// The controller's Update is skipped only when the runtime freezes animation and the
    /// controller's target is tracked vegetation.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(IRFController), "Update")]
    private static bool IrfControllerUpdatePrefix(IRFController __instance)
    {
        return VegetationOptimizationRuntime.ShouldRunControllerUpdate(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeature), "OnEnable")]
    private static void IrfEnablePostfix(InstancedRenderFeature __instance)
    {
        VegetationOptimizationRuntime.Register(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeature), "OnDisable")]
    private static void IrfDisablePrefix(InstancedRenderFeature __instance)
    {
        VegetationOptimizationRuntime.Unregister(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeature), "OnDestroy")]
    private static void IrfDestroyPrefix(InstancedRenderFeature __instance)
    {
        VegetationOptimizationRuntime.Unregister(__instance);
    }

    /// <summary>
    /// Registering again after Rebuild keeps the feature's existing schedule, but refreshes its
    /// instance reference and makes sure its descriptor is recorded.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeature), "Rebuild")]
    private static void IrfRebuildPostfix(InstancedRenderFeature __instance)
    {
        VegetationOptimizationRuntime.Register(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeature), "LateUpdate")]
    private static bool IrfLateUpdatePrefix(InstancedRenderFeature __instance)
    {
        return VegetationOptimizationRuntime.ShouldRunLateUpdate(__instance);
    }

    /// <summary>
    /// The explicit parameter types select the Update(float, Camera) overload. deltaTime is passed
    /// by ref so the runtime can replace it with the accumulated time or with zero.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(
        typeof(InstancedRenderFeatureRenderer),
        "Update",
        new[] { typeof(float), typeof(UnityEngine.Camera) })]
    private static bool IrfRendererUpdatePrefix(
        InstancedRenderFeatureRenderer __instance,
        ref float deltaTime,
        UnityEngine.Camera cullCamera)
    {
        return VegetationOptimizationRuntime.PrepareRendererUpdate(__instance, ref deltaTime, cullCamera);
    }
}
