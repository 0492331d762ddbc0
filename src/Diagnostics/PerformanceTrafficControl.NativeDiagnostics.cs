/*
 * Names each timed fog and vegetation method; Count comes last, so its value is 13, the number of
 * probes.
 */
namespace PerformanceTrafficControl.Diagnostics;

internal enum NativeDiagnosticProbe
{
    FogStateUpdate,
    FogCommandCollection,
    FogVolumeUpdate,
    FogShaderParameters,
    FogGlobalCommands,
    FogResolutionChange,
    FogSphereUpdate,
    FogRepellerUpdate,
    VegetationControllerUpdate,
    VegetationLateUpdate,
    VegetationRendererUpdate,
    VegetationDraw,
    VegetationShadowInjection,
    Count
}
