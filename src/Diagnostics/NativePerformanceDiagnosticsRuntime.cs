/*
 * Times selected fog and vegetation methods of the game through Harmony prefix and postfix pairs.
 * Each prefix asks the runtime for a start timestamp, or 0 when measuring is off, and Harmony
 * hands that value to the matching postfix as __state. EndProbe then adds one call and the elapsed
 * Stopwatch ticks to that probe's slot, and ConsumeProbe reads and zeroes the slot. Other patches
 * keep dictionaries of live render features and fog sphere handlers, which feed the snapshot
 * methods. Terminal commands start timed benchmark windows whose progress and contamination are
 * reported by GetBenchmarkState. ResetWindow and ResetLevel clear this shared static state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using HarmonyLib;
using IRF;
using LevelGeneration;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;
using PerformanceTrafficControl.Optimization;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerformanceTrafficControl.Diagnostics;

/// <summary>
/// Low-overhead product diagnostics used to gather comparable in-game timings.
/// Hot probes perform only a static callback and two atomic additions.
/// </summary>
[HarmonyPatch]
internal static class NativePerformanceDiagnosticsPatches
{
    /// <summary>
    /// Length of every benchmark window started from the terminal, in the same unscaled-time
    /// seconds passed as now.
    /// </summary>
    private const float BenchmarkDurationSeconds = 115f;

    /// <summary>
    /// Fog probes pass detailed: false, so they measure whenever diagnostics are enabled,
    /// independent of the detailed-sample flag.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnvironmentStateManager), nameof(EnvironmentStateManager.UpdateFog))]
    private static void EnvironmentFogPrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnvironmentStateManager), nameof(EnvironmentStateManager.UpdateFog))]
    private static void EnvironmentFogPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogStateUpdate, __state); }

    /// <summary>
    /// The Type array selects the CommandBuffer overload so that Harmony patches exactly one
    /// method.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.CollectCommands), new Type[] { typeof(CommandBuffer) })]
    private static void FogCommandsPrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.CollectCommands), new Type[] { typeof(CommandBuffer) })]
    private static void FogCommandsPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogCommandCollection, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.Update))]
    private static void FogVolumeUpdatePrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.Update))]
    private static void FogVolumeUpdatePostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogVolumeUpdate, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.UpdateShaderParameters))]
    private static void FogShaderParametersPrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.UpdateShaderParameters))]
    private static void FogShaderParametersPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogShaderParameters, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.CollectCommands_Globals), new Type[] { typeof(CommandBuffer) })]
    private static void FogGlobalCommandsPrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.CollectCommands_Globals), new Type[] { typeof(CommandBuffer) })]
    private static void FogGlobalCommandsPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogGlobalCommands, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.OnResolutionChange), new Type[] { typeof(int), typeof(int), typeof(bool) })]
    private static void FogResolutionPrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PreLitVolume), nameof(PreLitVolume.OnResolutionChange), new Type[] { typeof(int), typeof(int), typeof(bool) })]
    private static void FogResolutionPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogResolutionChange, __state); }

    /// <summary>
    /// Registered after Awake so that GetFogHandlerSnapshot can count this handler.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(FogSphereHandler), nameof(FogSphereHandler.Awake))]
    private static void FogSphereAwakePostfix(FogSphereHandler __instance) { NativePerformanceDiagnosticsRuntime.RegisterFogSphereHandler(__instance); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(FogSphereHandler), nameof(FogSphereHandler.Update))]
    private static void FogSphereUpdatePrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(FogSphereHandler), nameof(FogSphereHandler.Update))]
    private static void FogSphereUpdatePostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogSphereUpdate, __state); }

    /// <summary>
    /// Unregistered in a prefix, while the handler is still intact enough to return its instance
    /// ID.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(FogSphereHandler), nameof(FogSphereHandler.OnDestroy))]
    private static void FogSphereDestroyPrefix(FogSphereHandler __instance) { NativePerformanceDiagnosticsRuntime.UnregisterFogSphereHandler(__instance); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(FogRepeller_Sphere), nameof(FogRepeller_Sphere.Update))]
    private static void FogRepellerUpdatePrefix(out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginProbe(detailed: false); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(FogRepeller_Sphere), nameof(FogRepeller_Sphere.Update))]
    private static void FogRepellerUpdatePostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.FogRepellerUpdate, __state); }

    /// <summary>
    /// Enabling adds the feature to TrackedIrfs under its instance ID.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.OnEnable))]
    private static void IrfEnablePostfix(InstancedRenderFeature __instance) { NativePerformanceDiagnosticsRuntime.RegisterIrf(__instance); }

    /// <summary>
    /// Disable and destroy both remove the entry. Removing an ID that is already gone is harmless
    /// for a Dictionary.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.OnDisable))]
    private static void IrfDisablePrefix(InstancedRenderFeature __instance) { NativePerformanceDiagnosticsRuntime.UnregisterIrf(__instance); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.OnDestroy))]
    private static void IrfDestroyPrefix(InstancedRenderFeature __instance) { NativePerformanceDiagnosticsRuntime.UnregisterIrf(__instance); }

    /// <summary>
    /// A rebuild re-registers under the same instance ID, which replaces the entry and refreshes
    /// its classification and instance count.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.Rebuild))]
    private static void IrfRebuildPostfix(InstancedRenderFeature __instance) { NativePerformanceDiagnosticsRuntime.RegisterIrf(__instance); }

    /// <summary>
    /// The controller is timed against its m_target feature. A null instance passes null, and
    /// BeginVegetationProbe then returns 0, so nothing is recorded.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(IRFController), nameof(IRFController.Update))]
    private static void IrfControllerPrefix(IRFController __instance, out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginVegetationProbe(__instance?.m_target); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(IRFController), nameof(IRFController.Update))]
    private static void IrfControllerPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.VegetationControllerUpdate, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.LateUpdate))]
    private static void IrfLateUpdatePrefix(InstancedRenderFeature __instance, out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginVegetationProbe(__instance); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeature), nameof(InstancedRenderFeature.LateUpdate))]
    private static void IrfLateUpdatePostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.VegetationLateUpdate, __state); }

    /// <summary>
    /// Renderer calls are attributed to their owning m_irf feature, so only renderers of features
    /// classified as vegetation are timed.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.Update), new Type[] { typeof(float), typeof(Camera) })]
    private static void IrfRendererUpdatePrefix(InstancedRenderFeatureRenderer __instance, out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginVegetationProbe(__instance?.m_irf); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.Update), new Type[] { typeof(float), typeof(Camera) })]
    private static void IrfRendererUpdatePostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.VegetationRendererUpdate, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.Draw), new Type[] { typeof(Camera) })]
    private static void IrfDrawPrefix(InstancedRenderFeatureRenderer __instance, out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginVegetationProbe(__instance?.m_irf); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.Draw), new Type[] { typeof(Camera) })]
    private static void IrfDrawPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.VegetationDraw, __state); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.InjectShadowDrawCommand), new Type[] { typeof(CommandBuffer) })]
    private static void IrfShadowPrefix(InstancedRenderFeatureRenderer __instance, out long __state) { __state = NativePerformanceDiagnosticsRuntime.BeginVegetationProbe(__instance?.m_irf); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InstancedRenderFeatureRenderer), nameof(InstancedRenderFeatureRenderer.InjectShadowDrawCommand), new Type[] { typeof(CommandBuffer) })]
    private static void IrfShadowPostfix(long __state) { NativePerformanceDiagnosticsRuntime.EndProbe(NativeDiagnosticProbe.VegetationShadowInjection, __state); }

    /// <summary>
    /// Runs after the game handles a terminal command and checks the raw input line for the two
    /// benchmark commands.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), nameof(LG_ComputerTerminalCommandInterpreter.ReceiveCommand), new Type[] { typeof(TERM_Command), typeof(string), typeof(string), typeof(string) })]
    private static void TerminalCommandPostfix(LG_ComputerTerminalCommandInterpreter __instance, string inputLine)
    {
        if (string.IsNullOrWhiteSpace(inputLine)) return;
        // Only the first space-separated word counts, compared case-insensitively. For example, "
        // ptc_gardens_run x" trims and splits to "ptc_gardens_run" and becomes "PTC_GARDENS_RUN".
        string command = inputLine.Trim().Split(' ')[0].ToUpperInvariant();
        if (command == "PTC_GARDENS_RUN")
        {
            NativePerformanceDiagnosticsRuntime.StartBenchmark("DenseGardens", Time.unscaledTime, BenchmarkDurationSeconds, __instance);
        }
        else if (command == "PTC_BASELINE_RUN")
        {
            NativePerformanceDiagnosticsRuntime.StartBenchmark("BaselineService", Time.unscaledTime, BenchmarkDurationSeconds, __instance);
        }
    }
}

/// <summary>
/// Static store behind the patches. It holds the probe counters, the tracked object registries and
/// the single current benchmark.
/// </summary>
internal static class NativePerformanceDiagnosticsRuntime
{
    /// <summary>
    /// One slot per NativeDiagnosticProbe value, sized by its Count.
    /// </summary>
    private static readonly long[] ProbeCalls = new long[(int)NativeDiagnosticProbe.Count];
    /// <summary>
    /// Parallel to ProbeCalls, indexed by the same probe value, and holds Stopwatch ticks rather
    /// than milliseconds.
    /// </summary>
    private static readonly long[] ProbeElapsedTicks = new long[(int)NativeDiagnosticProbe.Count];
    /// <summary>
    /// Keyed by GetInstanceID, so registering the same feature twice keeps one entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, TrackedIrf> TrackedIrfs = new System.Collections.Generic.Dictionary<int, TrackedIrf>();
    private static readonly System.Collections.Generic.Dictionary<int, FogSphereHandler> TrackedFogSphereHandlers = new System.Collections.Generic.Dictionary<int, FogSphereHandler>();
    /// <summary>
    /// Read by every probe begin call. Disabling it makes probes return 0, and their postfixes then
    /// record nothing.
    /// </summary>
    private static volatile bool s_enabled;
    private static volatile bool s_detailedSampleActive;
    /// <summary>
    /// Counts calls to SetDetailedSampleActive that left sampling active.
    /// ConsumeDetailedSampleFrames drains it.
    /// </summary>
    private static long s_detailedSampleFrames;
    /// <summary>
    /// The string "None" marks that no benchmark has been started since the last ResetLevel.
    /// </summary>
    private static string s_benchmarkScenario = "None";
    private static float s_benchmarkStartedAt;
    private static float s_benchmarkEndsAt;
    /// <summary>
    /// Until this time, readings may still include effects of a previous interrupted run, and
    /// GetBenchmarkState reports them as contaminated.
    /// </summary>
    private static float s_benchmarkContaminatedUntil;
    private static bool s_benchmarkEndLogged;
    private static LG_ComputerTerminalCommandInterpreter s_benchmarkTerminal;

    internal static bool Enabled => s_enabled;

    /// <summary>
    /// Turning diagnostics off also drops detailed sampling, so vegetation probes stop as well.
    /// </summary>
    internal static void SetEnabled(bool enabled)
    {
        s_enabled = enabled;
        if (!enabled) s_detailedSampleActive = false;
    }

    internal static void SetDetailedSampleActive(bool active)
    {
        // Detailed sampling can only be active while diagnostics are enabled. Each call that
        // leaves it active adds one frame to the count.
        s_detailedSampleActive = s_enabled && active;
        if (s_detailedSampleActive) Interlocked.Increment(ref s_detailedSampleFrames);
    }

    internal static long BeginProbe(bool detailed)
    {
        // A result of 0 doubles as the skip signal that EndProbe checks.
        return (!s_enabled || (detailed && !s_detailedSampleActive)) ? 0L : Stopwatch.GetTimestamp();
    }

    internal static long BeginVegetationProbe(InstancedRenderFeature irf)
    {
        // Vegetation probes need both flags on and only measure features already registered and
        // classified as vegetation. Unknown features return 0.
        if (!s_enabled || !s_detailedSampleActive || irf == null) return 0L;
        try
        {
            // Any exception while touching the native object is treated as not measurable.
            return TrackedIrfs.TryGetValue(irf.GetInstanceID(), out TrackedIrf tracked) && tracked.IsVegetation
                ? Stopwatch.GetTimestamp()
                : 0L;
        }
        catch { return 0L; }
    }

    internal static void EndProbe(NativeDiagnosticProbe probe, long startedAt)
    {
        // Calls that were not measured add neither a count nor time.
        if (startedAt == 0L) return;
        int index = (int)probe;
        // The probe value is used directly as the array index, so it must be below
        // NativeDiagnosticProbe.Count.
        Interlocked.Increment(ref ProbeCalls[index]);
        Interlocked.Add(ref ProbeElapsedTicks[index], Stopwatch.GetTimestamp() - startedAt);
    }

    /// <summary>
    /// Exchange returns each total and zeroes it in one step, so each consume reports only what
    /// accumulated since the previous consume or reset.
    /// </summary>
    internal static NativeDiagnosticProbeSnapshot ConsumeProbe(NativeDiagnosticProbe probe)
    {
        int index = (int)probe;
        return new NativeDiagnosticProbeSnapshot(
            Interlocked.Exchange(ref ProbeCalls[index], 0L),
            Interlocked.Exchange(ref ProbeElapsedTicks[index], 0L));
    }

    /// <summary>
    /// Reads and zeroes the frame count the same way ConsumeProbe does.
    /// </summary>
    internal static long ConsumeDetailedSampleFrames() { return Interlocked.Exchange(ref s_detailedSampleFrames, 0L); }

    internal static void StartBenchmark(string scenario, float now, float duration, LG_ComputerTerminalCommandInterpreter terminal)
    {
        // A blank scenario or a non-positive duration leaves the current benchmark untouched.
        if (string.IsNullOrWhiteSpace(scenario) || duration <= 0f) return;
        float previousEndsAt = s_benchmarkEndsAt;
        // A run counts as interrupted only if one has been started and its end time has not yet
        // passed. A finished run keeps its scenario name but is not interrupted.
        bool interrupted = !string.Equals(s_benchmarkScenario, "None", StringComparison.Ordinal) && now < previousEndsAt;
        if (interrupted)
        {
            TrafficControlLog.Info("[PTC_DIAG_MARKER] Scenario=" + s_benchmarkScenario + " Event=Interrupted " +
                string.Format("Elapsed={0:0.0}s Remaining={1:0.0}s.", Math.Max(0f, now - s_benchmarkStartedAt), previousEndsAt - now));
            TryWriteTerminalStatus(s_benchmarkTerminal, "[PTC BENCH] " + s_benchmarkScenario + " interrupted; its delayed fog events may still be active.");
        }
        s_benchmarkScenario = scenario;
        s_benchmarkStartedAt = now;
        s_benchmarkEndsAt = now + duration;
        // Example: a run starting at 100 ends at 215. If a new run starts at 150, it is
        // contaminated until 215 and logs ContaminatedUntil=65.0s. Without an interruption, the
        // window is clean from its start, and the log shows 0.0s.
        s_benchmarkContaminatedUntil = interrupted ? previousEndsAt : now;
        s_benchmarkEndLogged = false;
        s_benchmarkTerminal = terminal;
        TrafficControlLog.Info(string.Format(
            "[PTC_DIAG_MARKER] Scenario={0} Event=Start Duration={1:0.0}s ", scenario, duration) +
            string.Format("ContaminatedUntil={0:0.0}s.", Math.Max(0f, s_benchmarkContaminatedUntil - now)));
    }

    /// <summary>
    /// Before the end time, elapsed counts up from the start, and the result is uncontaminated once
    /// now reaches the contamination time. After the end time, elapsed is pinned to the full
    /// duration and the result is reported as contaminated.
    /// </summary>
    internal static BenchmarkDiagnosticState GetBenchmarkState(float now)
    {
        if (string.Equals(s_benchmarkScenario, "None", StringComparison.Ordinal)) return BenchmarkDiagnosticState.None;
        // Strictly greater, so now equal to the end time is still active. For example, start 100
        // with duration 115 is still active at 215, with Elapsed 115.
        if (now > s_benchmarkEndsAt)
        {
            // Completion is logged and written to the terminal only once per run, because
            // s_benchmarkEndLogged is cleared only by StartBenchmark or ResetLevel.
            if (!s_benchmarkEndLogged)
            {
                s_benchmarkEndLogged = true;
                TrafficControlLog.Info("[PTC_DIAG_MARKER] Scenario=" + s_benchmarkScenario + " Event=Complete " +
                    string.Format("Duration={0:0.0}s.", s_benchmarkEndsAt - s_benchmarkStartedAt));
                TryWriteTerminalStatus(s_benchmarkTerminal, "[PTC BENCH] " + s_benchmarkScenario + " complete. It is now safe to move to the next chamber.");
            }
            return new BenchmarkDiagnosticState(s_benchmarkScenario, s_benchmarkStartedAt, Math.Max(0f, s_benchmarkEndsAt - s_benchmarkStartedAt), false);
        }
        return new BenchmarkDiagnosticState(
            s_benchmarkScenario,
            s_benchmarkStartedAt,
            Math.Max(0f, now - s_benchmarkStartedAt),
            now >= s_benchmarkContaminatedUntil);
    }

    /// <summary>
    /// Classification and instance count are captured at registration time. A negative count is
    /// clamped to 0. On an exception, any earlier entry for this feature is kept as it was.
    /// </summary>
    internal static void RegisterIrf(InstancedRenderFeature irf)
    {
        if (irf == null) return;
        try
        {
            bool isVegetation = VegetationClassifier.IsVegetation(irf, out string descriptor);
            int instances = Math.Max(0, irf.InstanceCount);
            TrackedIrfs[irf.GetInstanceID()] = new TrackedIrf(irf, descriptor, instances, isVegetation);
        }
        catch { }
    }

    internal static void UnregisterIrf(InstancedRenderFeature irf)
    {
        if (irf == null) return;
        try { TrackedIrfs.Remove(irf.GetInstanceID()); }
        catch { }
    }

    internal static void RegisterFogSphereHandler(FogSphereHandler handler)
    {
        if (handler == null) return;
        try { TrackedFogSphereHandlers[handler.GetInstanceID()] = handler; }
        catch { }
    }

    internal static void UnregisterFogSphereHandler(FogSphereHandler handler)
    {
        if (handler == null) return;
        try { TrackedFogSphereHandlers.Remove(handler.GetInstanceID()); }
        catch { }
    }

    /// <summary>
    /// The vegetation instance total sums the counts stored at the last registration or rebuild,
    /// not live values.
    /// </summary>
    internal static IrfDiagnosticSnapshot GetIrfSnapshot()
    {
        int total = 0, vegetation = 0, vegetationInstances = 0;
        foreach (TrackedIrf tracked in TrackedIrfs.Values)
        {
            total++;
            if (!tracked.IsVegetation) continue;
            vegetation++;
            vegetationInstances += tracked.InstanceCount;
        }
        return new IrfDiagnosticSnapshot(total, vegetation, vegetationInstances);
    }

    /// <summary>
    /// Entries whose Unity object now compares equal to null are skipped. A handler whose IsPlaying
    /// throws still counts toward the total but not toward playing.
    /// </summary>
    internal static FogHandlerDiagnosticSnapshot GetFogHandlerSnapshot()
    {
        int total = 0, playing = 0;
        foreach (FogSphereHandler handler in TrackedFogSphereHandlers.Values)
        {
            if (handler == null) continue;
            total++;
            try { if (handler.IsPlaying) playing++; }
            catch { }
        }
        return new FogHandlerDiagnosticSnapshot(total, playing);
    }

    /// <summary>
    /// Clears only the per-window counters and the detailed flag. Registrations and the benchmark
    /// survive.
    /// </summary>
    internal static void ResetWindow()
    {
        for (int i = 0; i < ProbeCalls.Length; i++)
        {
            Interlocked.Exchange(ref ProbeCalls[i], 0L);
            Interlocked.Exchange(ref ProbeElapsedTicks[i], 0L);
        }
        Interlocked.Exchange(ref s_detailedSampleFrames, 0L);
        s_detailedSampleActive = false;
    }

    /// <summary>
    /// On top of ResetWindow, this forgets every tracked object and returns the benchmark to
    /// "None".
    /// </summary>
    internal static void ResetLevel()
    {
        ResetWindow();
        TrackedIrfs.Clear();
        TrackedFogSphereHandlers.Clear();
        s_benchmarkScenario = "None";
        s_benchmarkStartedAt = 0f;
        s_benchmarkEndsAt = 0f;
        s_benchmarkContaminatedUntil = 0f;
        s_benchmarkEndLogged = false;
        s_benchmarkTerminal = null;
    }

    /// <summary>
    /// Converts accumulated Stopwatch ticks to milliseconds. For example, 25,000 ticks at a
    /// frequency of 10,000,000 per second is 2.5 ms. Zero or negative ticks give 0.
    /// </summary>
    internal static double TicksToMilliseconds(long ticks) { return ticks <= 0L ? 0d : ticks * 1000d / Stopwatch.Frequency; }
    /// <summary>
    /// A null terminal is a no-op, and failures from AddOutput are swallowed.
    /// </summary>
    private static void TryWriteTerminalStatus(LG_ComputerTerminalCommandInterpreter terminal, string message)
    {
        try { terminal?.AddOutput(message, true); }
        catch { }
    }

    /// <summary>
    /// Immutable record of one registered feature, holding the values read when it was registered.
    /// </summary>
    private sealed class TrackedIrf(InstancedRenderFeature instance, string descriptorName, int instanceCount, bool isVegetation)
    {
        internal InstancedRenderFeature Instance { get; } = instance;
        internal string DescriptorName { get; } = descriptorName;
        internal int InstanceCount { get; } = instanceCount;
        internal bool IsVegetation { get; } = isVegetation;
    }
}

/// <summary>
/// Benchmark progress returned to callers. Active is derived from the scenario name, so a completed
/// run stays Active but reports Uncontaminated as false.
/// </summary>
internal readonly struct BenchmarkDiagnosticState(string scenario, float startedAt, float elapsed, bool uncontaminated)
{
    /// <summary>
    /// The idle state: it is not Active, has zero times, and is marked uncontaminated.
    /// </summary>
    internal static readonly BenchmarkDiagnosticState None = new BenchmarkDiagnosticState("None", 0f, 0f, true);
    internal string Scenario { get; } = scenario;
    internal float StartedAt { get; } = startedAt;
    internal float Elapsed { get; } = elapsed;
    internal bool Uncontaminated { get; } = uncontaminated;
    internal bool Active => !string.Equals(Scenario, "None", StringComparison.Ordinal);
}

/// <summary>
/// Counts from GetIrfSnapshot: all tracked features, those classified as vegetation, and their
/// summed instances.
/// </summary>
internal readonly struct IrfDiagnosticSnapshot(int totalComponents, int vegetationComponents, int vegetationInstances)
{
    internal int TotalComponents { get; } = totalComponents;
    internal int VegetationComponents { get; } = vegetationComponents;
    internal int VegetationInstances { get; } = vegetationInstances;
}

/// <summary>
/// Counts from GetFogHandlerSnapshot: live tracked handlers and how many reported IsPlaying.
/// </summary>
internal readonly struct FogHandlerDiagnosticSnapshot(int total, int playing)
{
    internal int Total { get; } = total;
    internal int Playing { get; } = playing;
}
