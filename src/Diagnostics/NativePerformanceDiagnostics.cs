/*
 * Collects frame timings during a level and logs a frame summary at intervals, followed by fog,
 * vegetation and optimization breakdowns. Tick records the unscaled frame time into capped
 * accumulators. When Unity's FrameTimingManager works, it also records CPU and GPU frame times.
 * Tick sets the detailed-sample flag on NativePerformanceDiagnosticsRuntime, and Report reads
 * probe totals and snapshots back from that runtime and from the optimization runtimes. Initialize
 * applies the Harmony patches in NativePerformanceDiagnosticsPatches. Entering a level, exiting a
 * level or toggling the setting resets the window, and a level exit emits a FINAL report if frames
 * were counted.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;
using PerformanceTrafficControl.Optimization;
using UnityEngine;

namespace PerformanceTrafficControl.Diagnostics
{
    /// <summary>
    /// Call count and elapsed ticks for one probe, as returned by
    /// NativePerformanceDiagnosticsRuntime.ConsumeProbe; ticks become milliseconds through
    /// TicksToMilliseconds.
    /// </summary>
    internal readonly struct NativeDiagnosticProbeSnapshot
    {
        internal NativeDiagnosticProbeSnapshot(long calls,long elapsedTicks){Calls=calls;ElapsedTicks=elapsedTicks;}
        internal long Calls {get;}
        internal long ElapsedTicks {get;}
    }

    internal sealed class NativePerformanceDiagnosticsModule:TrafficControlModuleBase
    {
        /// <summary>
        /// Per-accumulator sample cap used for the P95. Count, sum and maximum keep growing past
        /// it. At 144 FPS a 30 s window has 4320 frames, so the P95 then reflects only the first
        /// 4096.
        /// </summary>
        private const int MetricCapacity=4096;
        private readonly MetricAccumulator _frameMilliseconds=new MetricAccumulator(MetricCapacity);
        private readonly MetricAccumulator _cpuMilliseconds=new MetricAccumulator(MetricCapacity);
        private readonly MetricAccumulator _gpuMilliseconds=new MetricAccumulator(MetricCapacity);
        /// <summary>
        /// One-element native array reused by every GetLatestTimings call; it is null when
        /// InitializeFrameTiming failed.
        /// </summary>
        private Il2CppStructArray<FrameTiming> _frameTimings=null;
        private TrafficControlConfig _config=null;
        /// <summary>
        /// Zero means no window is open; Tick opens one on its first recorded frame.
        /// </summary>
        private float _windowStartedAt=0f;
        private float _nextReportAt=0f;
        private int _frameCount=0;
        /// <summary>
        /// Cleared on the first capture exception; only ResetMetrics sets it again, and only when
        /// the native array exists.
        /// </summary>
        private bool _frameTimingAvailable=true;

        public override string Name=>"Native fog and vegetation diagnostics";
        /// <summary>
        /// The runtime flag is set before PatchAll, so it already matches the config when the
        /// patches are applied. The SettingChanged handler resets metrics and the runtime window
        /// whenever the toggle flips.
        /// </summary>
        public override void Initialize(TrafficControlModuleContext context)
        { _config=context.Config; InitializeFrameTiming(); NativePerformanceDiagnosticsRuntime.SetEnabled(Enabled); _config.NativePerformanceDiagnosticsEnabled.SettingChanged += delegate(object _, EventArgs _) { HandleEnabledChanged(); }; context.Harmony.PatchAll(typeof(NativePerformanceDiagnosticsPatches)); }

        public override void Tick(float now,bool isInLevel)
        {
            // Re-synced every tick so the runtime flag follows the config value regardless of
            // events.
            NativePerformanceDiagnosticsRuntime.SetEnabled(Enabled);
            // Nothing is recorded outside a level, while disabled or while unfocused, and detailed
            // sampling is switched off. The window start is kept, so the next report's duration
            // includes the skipped time.
            if (!isInLevel || !Enabled || !Application.isFocused){NativePerformanceDiagnosticsRuntime.SetDetailedSampleActive(false);return;}
            if(_windowStartedAt<=0f)StartWindow(now);
            _frameCount++;
            // Unscaled delta ignores time scale; 0.0167 s becomes 16.7 ms.
            _frameMilliseconds.Add(Time.unscaledDeltaTime*1000d);
            CaptureNativeFrameTiming();
            // The default is 30 without config, and values below 1 become 1. With stride 30, only
            // frames whose Time.frameCount is a multiple of 30 are flagged as detailed samples.
            int sampleStride=Math.Max(1,_config?.NativeDiagnosticsDetailedSampleStride.Value??30);
            NativePerformanceDiagnosticsRuntime.SetDetailedSampleActive(Time.frameCount%sampleStride==0);
            // The new window starts at the same time the report ends, so windows are back to back.
            if(now>=_nextReportAt){Report(now,false);StartWindow(now);}
        }
        /// <summary>
        /// Clears accumulators and the runtime window, and opens a window only when enabled;
        /// otherwise Tick opens it on the first enabled in-level frame.
        /// </summary>
        public override void OnLevelEntered()
        { ResetMetrics(); NativePerformanceDiagnosticsRuntime.SetEnabled(Enabled); NativePerformanceDiagnosticsRuntime.ResetWindow(); if(Enabled){ StartWindow(Time.unscaledTime); TrafficControlLog.Info("[PTC_DIAG] Native diagnostics started. Optimization state is reported in PTC_DIAG_OPT."); } }
        /// <summary>
        /// A final report appears only if frames were counted since the last report, so exiting
        /// right after a periodic report logs nothing extra.
        /// </summary>
        public override void OnLevelExited()
        { if(Enabled&&_frameCount>0)Report(Time.unscaledTime,true); ResetMetrics(); NativePerformanceDiagnosticsRuntime.ResetLevel(); }

        /// <summary>
        /// Without config the module counts as enabled.
        /// </summary>
        private bool Enabled=>_config?.NativePerformanceDiagnosticsEnabled.Value??true;
        /// <summary>
        /// Interval defaults to 5 s and is clamped to 2–30 s.
        /// </summary>
        private float ReportInterval=>Mathf.Clamp(_config?.NativeDiagnosticsReportIntervalSeconds.Value??5f,2f,30f);
        private void CaptureNativeFrameTiming()
        {
            if(!_frameTimingAvailable||_frameTimings==null)return;
            try
            {
                // CaptureFrameTimings is called before GetLatestTimings. A result of 0 means no
                // timing was available, and nothing is added. Zero CPU or GPU times are dropped by
                // Add, leaving that count at 0 and Bound as Unknown.
                FrameTimingManager.CaptureFrameTimings();
                if(FrameTimingManager.GetLatestTimings(1,_frameTimings)==0)return;
                var timing=_frameTimings[0];
                _cpuMilliseconds.Add(timing.cpuFrameTime);
                _gpuMilliseconds.Add(timing.gpuFrameTime);
            }
            catch(Exception exception)
            {
                // Any failure stops capturing until the next ResetMetrics.
                _frameTimingAvailable=false;
                TrafficControlLog.Warning("[PTC_DIAG] Native FrameTimingManager unavailable: "+exception.Message);
            }
        }

        private void InitializeFrameTiming()
        {
            try
            {
                // Runs FrameTiming's static constructor inside this try, so a failure there
                // disables capture here instead of throwing later.
                RuntimeHelpers.RunClassConstructor(typeof(FrameTiming).TypeHandle);
                _frameTimings=new Il2CppStructArray<FrameTiming>(1);
            }
            catch(Exception exception)
            {
                _frameTimingAvailable=false;
                _frameTimings=null;
                TrafficControlLog.Warning("[PTC_DIAG] Native FrameTimingManager initialization unavailable: "+exception.Message);
            }
        }

        /// <summary>
        /// TakeSnapshot resets each accumulator, and _frameCount is zeroed at the end, so each
        /// report describes only the window since the previous one.
        /// </summary>
        private void Report(float now,bool final)
        {
            // Floored at 1 ms so per-second rates never divide by zero.
            float duration=Math.Max(0.001f,now-_windowStartedAt);
            var frame=_frameMilliseconds.TakeSnapshot();
            var cpu=_cpuMilliseconds.TakeSnapshot();
            var gpu=_gpuMilliseconds.TakeSnapshot();
            string bound=ClassifyBound(cpu.Average,gpu.Average);
            string frameLabel=final?"FINAL ":string.Empty;
            // Also supplies the dimension used for the fog ID lookup in ReportFog.
            string zone=GetPlayerZone(out eDimensionIndex dimensionIndex);
            BenchmarkDiagnosticState benchmark=NativePerformanceDiagnosticsRuntime.GetBenchmarkState(now);
            bool benchmarkValid=IsBenchmarkWindowValid(benchmark,zone,now);
            // FPS is derived from the average frame time, so a 16.0 ms average prints 62.5. With
            // no samples it prints 0.
            TrafficControlLog.Info($"[PTC_DIAG_FRAME] {frameLabel}Window={duration:0.0}s Frames={_frameCount} "+
                $"FPS={(frame.Average>0d?1000d/frame.Average:0d):0.0} FrameMs={FormatMetric(frame)} "+
                $"CPUms={FormatMetric(cpu)} GPUms={FormatMetric(gpu)} Bound={bound} "+
                $"Pressure={Api.TrafficControlPerformance.Level} "+
                $"Test={benchmark.Scenario} TestElapsed={benchmark.Elapsed:0.0} TestValid={benchmarkValid} "+
                $"Zone={zone} Dimension={(int)dimensionIndex}.");
            ReportFog(duration,dimensionIndex);ReportVegetation();ReportOptimization();
            _frameCount=0;
        }

        /// <summary>
        /// Each probe is printed as milliseconds of CPU per second of window; 50 ms over 5 s prints
        /// 10.000. Game-state reads share one try, so a throw sets Volume to read-error plus the
        /// exception type, while fields read before it keep their values.
        /// </summary>
        private static void ReportFog(float duration,eDimensionIndex dimensionIndex)
        {
            var state=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogStateUpdate);
            var commands=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogCommandCollection);
            var volume=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogVolumeUpdate);
            var shader=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogShaderParameters);
            var globals=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogGlobalCommands);
            var resize=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogResolutionChange);
            var sphere=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogSphereUpdate);
            var repeller=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.FogRepellerUpdate);
            var handler=NativePerformanceDiagnosticsRuntime.GetFogHandlerSnapshot();
            // Defaults printed when objects are missing or a read throws.
            bool transition=false;int spheres=0;
            string fogId="unavailable";string volumeState="unavailable";
            try
            {
                transition=EnvironmentStateManager.Current?.m_hasOngoingFogTransition??false;
                fogId=EnvironmentStateManager.GetCurrentFogID(dimensionIndex).ToString();
                spheres=PreLitVolume.s_activeFogSpheres?.Count??0;
                var preLitVolume=PreLitVolume.Current;
                if(preLitVolume!=null)volumeState=$"{preLitVolume.Width}x{preLitVolume.Height}x{preLitVolume.Depth} AA={preLitVolume.FogAACount} "+
                    $"Shadow={preLitVolume.FogShadowSamples} PostBlur={preLitVolume.FogPostBlur} "+
                    $"IndirectBlur={preLitVolume.IndirectBlurSamples} AdvancedGI={preLitVolume.AdvancedGI}";
            }
            catch(Exception exception){volumeState="read-error:"+exception.GetType().Name;}
            TrafficControlLog.Info($"[PTC_DIAG_FOG] FogID={fogId} Transition={transition} Volume={volumeState} "+
                $"FogSpheres={spheres} Handlers={handler.Playing}/{handler.Total} "+
                $"CPUmsPerSec UpdateFog={MillisecondsPerSecond(state,duration):0.000} "+
                $"Commands={MillisecondsPerSecond(commands,duration):0.000} "+
                $"VolumeUpdate={MillisecondsPerSecond(volume,duration):0.000} "+
                $"ShaderParams={MillisecondsPerSecond(shader,duration):0.000} "+
                $"Globals={MillisecondsPerSecond(globals,duration):0.000} "+
                $"Resize={MillisecondsPerSecond(resize,duration):0.000} "+
                $"SphereUpdate={MillisecondsPerSecond(sphere,duration):0.000} "+
                $"RepellerUpdate={MillisecondsPerSecond(repeller,duration):0.000} "+
                $"Calls={state.Calls}/{commands.Calls}/{volume.Calls}/{shader.Calls}/"+
                $"{globals.Calls}/{resize.Calls}/{sphere.Calls}/{repeller.Calls}.");
        }

        /// <summary>
        /// Returns AliasName followed by the local index, e.g. "12(L4)", or "unavailable" when
        /// there is no local player, course node or zone, or when reading throws. Dimension stays
        /// Reality in every failing case.
        /// </summary>
        private static string GetPlayerZone(out eDimensionIndex dimensionIndex)
        {
            dimensionIndex=eDimensionIndex.Reality;
            try
            {
                LevelGeneration.LG_Zone zone=null; PlayerAgent playerAgent=null;
                if (!PlayerManager.TryGetLocalPlayerAgent(out playerAgent) || playerAgent == null || playerAgent.CourseNode?.m_zone == null) return "unavailable";
                zone = playerAgent.CourseNode.m_zone;
                dimensionIndex=zone.DimensionIndex;
                return $"{zone.AliasName}(L{(int)zone.LocalIndex})";
            }
            catch
            {
                return "unavailable";
            }
        }

        /// <summary>
        /// A window with no active benchmark counts as valid. An active benchmark needs to be
        /// uncontaminated, the window must start at or after the benchmark start, and the zone text
        /// must contain "(L1)" for DenseGardens or "(L4)" for any other scenario. An "unavailable"
        /// zone therefore always fails.
        /// </summary>
        private bool IsBenchmarkWindowValid(BenchmarkDiagnosticState benchmark,string zoneText,float now)
        {
            if(!benchmark.Active)return true;
            string expectedZone=benchmark.Scenario=="DenseGardens"?"(L1)":"(L4)";
            return benchmark.Uncontaminated && zoneText.Contains(expectedZone,StringComparison.Ordinal) &&
                _windowStartedAt>=benchmark.StartedAt && now>=_windowStartedAt;
        }

        /// <summary>
        /// Costs are averaged over detailed sample frames rather than wall time. Twelve ms across
        /// 40 sample frames prints 0.300, and with 0 sample frames the divisor becomes 1.
        /// </summary>
        private static void ReportVegetation()
        {
            long frames=NativePerformanceDiagnosticsRuntime.ConsumeDetailedSampleFrames();
            long denominator=Math.Max(1,frames);
            var controller=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.VegetationControllerUpdate);
            var late=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.VegetationLateUpdate);
            var renderer=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.VegetationRendererUpdate);
            var draw=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.VegetationDraw);
            var shadow=NativePerformanceDiagnosticsRuntime.ConsumeProbe(NativeDiagnosticProbe.VegetationShadowInjection);
            var irf=NativePerformanceDiagnosticsRuntime.GetIrfSnapshot();
            TrafficControlLog.Info($"[PTC_DIAG_IRF] Components={irf.VegetationComponents}/{irf.TotalComponents} "+
                $"VegetationInstances={irf.VegetationInstances} SampleFrames={frames} "+
                $"MsPerSampleFrame Controller={MillisecondsPerSampleFrame(controller,denominator):0.000} "+
                $"LateUpdate={MillisecondsPerSampleFrame(late,denominator):0.000} "+
                $"RendererUpdate={MillisecondsPerSampleFrame(renderer,denominator):0.000} "+
                $"Draw={MillisecondsPerSampleFrame(draw,denominator):0.000} "+
                $"Shadow={MillisecondsPerSampleFrame(shadow,denominator):0.000} "+
                $"CallsPerSampleFrame={CallsPerFrame(controller,denominator):0.0}/"+
                $"{CallsPerFrame(late,denominator):0.0}/"+
                $"{CallsPerFrame(renderer,denominator):0.0}/"+
                $"{CallsPerFrame(draw,denominator):0.0}/"+
                $"{CallsPerFrame(shadow,denominator):0.0}.");
        }

        /// <summary>
        /// Each pair prints allowed/skipped counts from the optimization snapshots.
        /// </summary>
        private static void ReportOptimization()
        {
            var vegetation=VegetationOptimizationRuntime.ConsumeSnapshot();
            var fog=FogOptimizationRuntime.ConsumeSnapshot();
            string mode=GetOptimizationMode();
            TrafficControlLog.Info($"[PTC_DIAG_OPT] Mode={mode} Pressure={Api.TrafficControlPerformance.Level} "+
                $"VegetationActive={VegetationOptimizationRuntime.Active} FogActive={FogOptimizationRuntime.Active} "+
                $"VegetationRegistered={vegetation.Registered} "+
                $"LateUpdate={vegetation.LateUpdateAllowed}/{vegetation.LateUpdateSkipped} "+
                $"RendererUpdate={vegetation.RendererUpdateAllowed}/{vegetation.RendererUpdateSkipped} "+
                $"FogCommands={fog.CommandsAllowed}/{fog.CommandsSkipped} "+
                $"FogQuality=AA{fog.Aa}/Blur{fog.Blur}/Post{fog.PostBlur}.");
        }

        /// <summary>
        /// Names the combination of the two enabled flags, with "Native" when neither is enabled.
        /// </summary>
        private static string GetOptimizationMode()
        {
            if(VegetationOptimizationRuntime.Enabled)return FogOptimizationRuntime.Enabled?"Combined":"VegetationOnly";
            return FogOptimizationRuntime.Enabled?"FogOnly":"Native";
        }

        private void StartWindow(float now){_windowStartedAt=now;_nextReportAt=now+ReportInterval;}
        /// <summary>
        /// Frame timing is re-armed only if the native array exists. A capture failure is therefore
        /// retried after a reset, but an initialization failure is not.
        /// </summary>
        private void ResetMetrics(){_windowStartedAt=0f;_nextReportAt=0f;_frameCount=0;_frameTimingAvailable=_frameTimings!=null;_frameMilliseconds.Reset();_cpuMilliseconds.Reset();_gpuMilliseconds.Reset();}
        private void HandleEnabledChanged(){NativePerformanceDiagnosticsRuntime.SetEnabled(Enabled);ResetMetrics();NativePerformanceDiagnosticsRuntime.ResetWindow();TrafficControlLog.Info($"[PTC_DIAG] Native diagnostics enabled={Enabled}.");}
        /// <summary>
        /// One side must be at least 15% above the other. CPU 11.5 with GPU 10 gives CPU, CPU 11
        /// with GPU 10 gives Mixed, and a zero average on either side gives Unknown.
        /// </summary>
        private static string ClassifyBound(double cpuMilliseconds,double gpuMilliseconds)
        {
            if(cpuMilliseconds<=0d||gpuMilliseconds<=0d)return"Unknown";
            if(cpuMilliseconds>=gpuMilliseconds*1.15)return"CPU";
            return gpuMilliseconds>=cpuMilliseconds*1.15?"GPU":"Mixed";
        }
        /// <summary>
        /// Prints average/P95/maximum, or n/a when the window had no accepted samples.
        /// </summary>
        private static string FormatMetric(MetricSnapshot metric)=>metric.Count>0?$"{metric.Average:0.00}/{metric.P95:0.00}/{metric.Maximum:0.00}":"n/a";
        private static double MillisecondsPerSecond(NativeDiagnosticProbeSnapshot probe,float duration)=>NativePerformanceDiagnosticsRuntime.TicksToMilliseconds(probe.ElapsedTicks)/duration;
        private static double MillisecondsPerSampleFrame(NativeDiagnosticProbeSnapshot probe,long sampleFrames)=>NativePerformanceDiagnosticsRuntime.TicksToMilliseconds(probe.ElapsedTicks)/sampleFrames;
        private static double CallsPerFrame(NativeDiagnosticProbeSnapshot probe,long sampleFrames)=>(double)probe.Calls/sampleFrames;

        /// <summary>
        /// Fixed-size buffers are allocated once, so adding samples and taking snapshots allocate
        /// no arrays.
        /// </summary>
        private sealed class MetricAccumulator
        {
            private readonly double[] _samples;private readonly double[] _sortScratch;
            private int _sampleCount=0;
            private long _count=0;
            private double _sum=0d,_maximum=0d;
            internal MetricAccumulator(int capacity){_samples=new double[capacity];_sortScratch=new double[capacity];}
            /// <summary>
            /// NaN, infinite and non-positive values are ignored. Once the buffer is full, values
            /// still count toward count, sum and maximum but not toward the P95.
            /// </summary>
            internal void Add(double value) { if(double.IsNaN(value) || double.IsInfinity(value) || value <= 0d) return; _count++; _sum += value; _maximum = Math.Max(_maximum, value); if(_sampleCount < _samples.Length) _samples[_sampleCount++] = value; }

            internal MetricSnapshot TakeSnapshot()
            {
                double p95=0d;
                if(_sampleCount>0)
                {
                    // Sorts a preallocated copy of only the filled part of the buffer.
                    Array.Copy(_samples, _sortScratch, _sampleCount);
                    Array.Sort(_sortScratch, 0, _sampleCount);
                    // Nearest-rank P95: 20 samples give index ceil(19)−1 = 18, the 19th smallest;
                    // a single sample gives index 0.
                    int index=Math.Min(_sampleCount-1,(int)Math.Ceiling(_sampleCount*0.95)-1);
                    p95=_sortScratch[Math.Max(0,index)];
                }
                // The average covers every accepted value, including those past capacity.
                var snapshot=new MetricSnapshot(_count,_count>0?_sum/_count:0d,p95,_maximum);
                // Resetting here makes each snapshot cover only values added since the previous
                // one.
                Reset();
                return snapshot;
            }
            internal void Reset(){ _sampleCount=0;_count=0;_sum=0d;_maximum=0d; }
        }
        private readonly struct MetricSnapshot
        {
            internal MetricSnapshot(long count,double average,double p95,double maximum){Count=count;Average=average;P95=p95;Maximum=maximum;}
            internal long Count {get;}
            internal double Average {get;}
            internal double P95 {get;}
            internal double Maximum {get;}
        }
    }
}
