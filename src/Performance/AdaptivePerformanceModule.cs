/*
 * Watches frame rate while a level is active and turns it into a shared pressure level of Normal,
 * High or Critical. Tick runs a 5 s warmup, then every 0.25 s SamplePerformance measures frames
 * over real time, smooths the rate and feeds raw rates into baseline learning. Once a baseline
 * exists, EvaluatePressure compares the smoothed rate against configured fractions of it. The
 * learned baseline is tied to a graphics fingerprint and stored in the config, so it is reloaded
 * when the fingerprint matches and relearned when it changes. Results go out through
 * TrafficControlPerformance, and config change events reset counters or sampling.
 */
using System;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;
using UnityEngine;

namespace PerformanceTrafficControl.Performance;

internal sealed class AdaptivePerformanceModule : TrafficControlModuleBase
{
    /// <summary>
    /// One sample every 0.25 s gives the 4 Hz rate named in the log; sample windows over 1.5 s and
    /// rates outside 5 to 500 FPS are discarded rather than counted.
    /// </summary>
    private const float SampleInterval = 0.25f;
    private const float InitialWarmupSeconds = 5f;
    private const float EnvironmentCheckInterval = 10f;
    private const float MaximumValidSampleSeconds = 1.5f;
    private const float MinimumValidFps = 5f;
    private const float MaximumValidFps = 500f;

    /// <summary>
    /// Recovery ratios sit above the default trigger ratios, and entering a level takes fewer
    /// consecutive samples than leaving it, so noise does not flip the level: at 4 Hz High is
    /// entered after 1.5 s below its threshold and left after 8 s above recovery, Critical after
    /// 0.75 s and 5 s.
    /// </summary>
    private const float FpsSmoothingAlpha = 0.35f;
    private const float DefaultHighTriggerRatio = 0.85f;
    private const float DefaultCriticalTriggerRatio = 0.75f;
    private const float HighRecoveryRatio = 0.9f;
    private const float CriticalRecoveryRatio = 0.86f;
    private const int HighEnterSampleCount = 6;
    private const int CriticalEnterSampleCount = 3;
    private const int HighRecoverySampleCount = 32;
    private const int CriticalRecoverySampleCount = 20;

    /// <summary>
    /// Baseline learning groups 8 samples (about 2 s) into a window, keeps stable windows in a
    /// 20-slot ring, needs 12 of them before producing a baseline, and takes the 65th percentile of
    /// those kept.
    /// </summary>
    private const int BaselineSamplesPerWindow = 8;
    private const int BaselineWindowCapacity = 20;
    private const int MinimumBaselineWindowCount = 12;
    private const float StableWindowLowerRatio = 0.82f;
    private const float StableWindowUpperRatio = 1.18f;
    private const float BaselinePercentile = 0.65f;

    private const float BaselinePersistInterval = 60f;
    private const float AudioStatePruneInterval = 10f;
    private const float DiagnosticInterval = 30f;

    /// <summary>
    /// Ring buffer of the average FPS of stable windows; the scratch copy is what gets sorted, so
    /// the ring's write order stays intact.
    /// </summary>
    private readonly float[] _stableBaselineWindows = new float[BaselineWindowCapacity];
    private readonly float[] _baselineSortScratch = new float[BaselineWindowCapacity];

    private TrafficControlConfig _config;
    private bool _profileInitialized;
    private string _environmentFingerprint = string.Empty;

    /// <summary>
    /// False means the next sample only records the realtime and frame count to measure from,
    /// producing no FPS.
    /// </summary>
    private bool _sampleAnchorSet;
    /// <summary>
    /// Zero means warmup has not been scheduled; Tick then sets it to now plus the warmup.
    /// </summary>
    private float _monitoringStartsAt;
    private float _nextSampleAt;
    private float _nextEnvironmentCheckAt;
    private float _lastSampleRealtime;
    private int _lastSampleFrame;

    private float _latestWindowFps;
    private float _smoothedFps;
    private float _baselineFps;
    /// <summary>
    /// Baseline value at the last config write, used to decide whether a change is large enough to
    /// save again.
    /// </summary>
    private float _lastPersistedBaselineFps;
    private float _nextBaselinePersistAt;

    private float _baselineWindowFpsSum;
    private float _baselineWindowMinFps;
    private float _baselineWindowMaxFps;
    private int _baselineWindowSampleCount;
    private int _stableBaselineWindowCount;
    private int _stableBaselineWindowWriteIndex;

    /// <summary>
    /// Consecutive-sample counters; any sample that fails its condition resets its counter to zero.
    /// </summary>
    private int _highPressureSamples;
    private int _criticalPressureSamples;
    private int _recoverySamples;

    private float _nextAudioStatePruneAt;
    private float _nextDiagnosticAt;

    public override string Name => "Adaptive performance pressure";

    public override void Initialize(TrafficControlModuleContext context)
    {
        _config = context.Config;

        _config.AdaptivePerformanceEnabled.SettingChanged += (_, _) => HandleAdaptiveSettingsChanged();
        // Threshold changes only clear the counters, since the ratios are read fresh on every
        // evaluation.
        _config.HighTriggerRatio.SettingChanged += (_, _) => ResetPressureCounters();
        _config.CriticalTriggerRatio.SettingChanged += (_, _) => ResetPressureCounters();
        _config.ResetLearnedBaseline.SettingChanged += (_, _) => HandleResetRequested();
        _config.BenchmarkForcedPressureLevel.SettingChanged += (_, _) => HandleBenchmarkOverrideChanged();

        // Running the reset handler here acts on a reset flag already set in the stored config at
        // startup.
        HandleResetRequested();
    }

    public override void Tick(float now, bool isInLevel)
    {
        // Checks run in priority order: outside a level, a benchmark override, then the enable
        // switch. Each forces a level and suspends sampling, so the warmup starts over when normal
        // monitoring resumes.
        if (!isInLevel)
        {
            SetLevel(PerformancePressureLevel.Normal, "outside an active level");
            SuspendSampling();
            return;
        }

        if (TryGetBenchmarkPressure(out PerformancePressureLevel benchmarkLevel))
        {
            SetLevel(benchmarkLevel, "diagnostic benchmark override");
            SuspendSampling();
            return;
        }

        if (!AdaptivePerformanceEnabled)
        {
            SetLevel(PerformancePressureLevel.Normal, "adaptive performance disabled");
            SuspendSampling();
            return;
        }

        // After a clear or on first run the profile is built and this tick ends; the warmup it
        // schedules means sampling starts 5 s later.
        if (!_profileInitialized)
        {
            InitializeEnvironmentProfile(now);
            return;
        }

        // Reached after OnLevelEntered or SuspendSampling zeroed the start time.
        if (_monitoringStartsAt <= 0f)
        {
            _monitoringStartsAt = now + InitialWarmupSeconds;
            _nextSampleAt = _monitoringStartsAt;
            return;
        }

        if (now < _monitoringStartsAt || now < _nextSampleAt) return;

        // Scheduling from now rather than from the previous due time means a late tick does not
        // cause catch-up samples.
        _nextSampleAt = now + SampleInterval;

        // While unfocused the anchor is dropped, so the first focused sample only re-anchors and
        // the unfocused gap is never measured as FPS.
        if (!Application.isFocused)
        {
            ResetSampleAnchor();
            ResetPressureCounters();
            return;
        }

        // Every 10 s the graphics fingerprint is rebuilt; any difference reloads or relearns the
        // baseline and skips this sample.
        if (now >= _nextEnvironmentCheckAt)
        {
            _nextEnvironmentCheckAt = now + EnvironmentCheckInterval;
            string currentFingerprint = BuildEnvironmentFingerprint();
            if (!string.Equals(
                    currentFingerprint,
                    _environmentFingerprint,
                    StringComparison.Ordinal))
            {
                InitializeEnvironmentProfile(now, currentFingerprint);
                return;
            }
        }

        SamplePerformance(now);
        RunMaintenance(now);
    }

    public override void OnLevelEntered()
    {
        _monitoringStartsAt = 0f;
        _nextSampleAt = 0f;
        _nextDiagnosticAt = 0f;
        _nextAudioStatePruneAt = 0f;
        ResetSampleAnchor();
        ResetPressureCounters();
        ResetBaselineAccumulator();
    }

    public override void OnLevelExited()
    {
        // A forced write saves the baseline on every exit, whatever the timer says; the next
        // routine save is due one interval later.
        PersistLearnedProfile(Time.unscaledTime, forceWrite: true);
        SetLevel(PerformancePressureLevel.Normal, "level exited");
        SuspendSampling();
        ResetPressureCounters();
        ResetBaselineAccumulator();
        TrafficControlPerformance.ResetForLevelExit();
        TrafficControlPerformance.UpdateMeasurements(0f, _baselineFps);
    }

    /// <summary>
    /// With no config the module behaves as enabled with default ratios.
    /// </summary>
    private bool AdaptivePerformanceEnabled => _config?.AdaptivePerformanceEnabled.Value ?? true;

    private float HighTriggerRatio
    {
        get
        {
            // NaN falls back to the default; other values are clamped to 0.50 to 0.95.
            float value = _config?.HighTriggerRatio.Value ?? DefaultHighTriggerRatio;
            return float.IsNaN(value)
                ? DefaultHighTriggerRatio
                : Mathf.Clamp(value, 0.50f, 0.95f);
        }
    }

    private float CriticalTriggerRatio
    {
        get
        {
            // The upper bound keeps critical at least 0.05 below high: with high at 0.85, critical
            // is capped at 0.80, so the Critical threshold is always the lower one.
            float value = _config?.CriticalTriggerRatio.Value ?? DefaultCriticalTriggerRatio;
            return float.IsNaN(value)
                ? DefaultCriticalTriggerRatio
                : Mathf.Clamp(value, 0.30f, HighTriggerRatio - 0.05f);
        }
    }

    private void SamplePerformance(float now)
    {
        float realtime = Time.realtimeSinceStartup;
        int frame = Time.frameCount;

        if (!_sampleAnchorSet)
        {
            _sampleAnchorSet = true;
            _lastSampleRealtime = realtime;
            _lastSampleFrame = frame;
            return;
        }

        // Example: 15 frames over 0.25 s gives 60 FPS.
        float elapsed = realtime - _lastSampleRealtime;
        int frames = frame - _lastSampleFrame;
        _lastSampleRealtime = realtime;
        _lastSampleFrame = frame;

        // A window of 0.05 s or less, over 1.5 s, or with no new frames is discarded along with
        // partial pressure and baseline progress, so a stall never counts toward a level change or
        // a stable window; the anchor has already moved on.
        if (elapsed <= 0.05f || elapsed > MaximumValidSampleSeconds || frames <= 0)
        {
            ResetPressureCounters();
            ResetBaselineAccumulator();
            return;
        }

        float windowFps = frames / elapsed;
        if (windowFps < MinimumValidFps || windowFps > MaximumValidFps)
        {
            ResetPressureCounters();
            ResetBaselineAccumulator();
            return;
        }

        _latestWindowFps = windowFps;
        // Exponential smoothing seeded with the first valid rate: from 60, a window of 40 gives 60
        // + 0.35 × (40 − 60) = 53.
        _smoothedFps = _smoothedFps <= 0.01f
            ? windowFps
            : Mathf.Lerp(_smoothedFps, windowFps, FpsSmoothingAlpha);

        TrafficControlPerformance.UpdateMeasurements(_smoothedFps, _baselineFps);
        // Baseline learning uses the raw window rate, while pressure uses the smoothed rate.
        AccumulateBaselineSample(windowFps, now);

        // No pressure decisions are made until a baseline is loaded or learned.
        if (_baselineFps > 0f) EvaluatePressure();
    }

    private void EvaluatePressure()
    {
        // Example with a 60 FPS baseline and default ratios: High below 51, Critical below 45.
        float highThreshold = _baselineFps * HighTriggerRatio;
        float criticalThreshold = _baselineFps * CriticalTriggerRatio;

        // Both counters advance together: a sample below the critical threshold is also below the
        // high one, as the critical threshold is the lower.
        _highPressureSamples = _smoothedFps < highThreshold
            ? _highPressureSamples + 1
            : 0;

        _criticalPressureSamples = _smoothedFps < criticalThreshold
            ? _criticalPressureSamples + 1
            : 0;

        switch (TrafficControlPerformance.Level)
        {
            case PerformancePressureLevel.Normal:
                _recoverySamples = 0;
                // Critical is tested first, so a severe drop goes straight past High.
                if (_criticalPressureSamples >= CriticalEnterSampleCount)
                {
                    SetLevel(
                        PerformancePressureLevel.Critical,
                        "FPS stayed below the learned critical ratio");
                }
                else if (_highPressureSamples >= HighEnterSampleCount)
                {
                    SetLevel(
                        PerformancePressureLevel.High,
                        "FPS stayed below the learned high ratio");
                }
                break;

            case PerformancePressureLevel.High:
                // Critical entry takes precedence over recovery while in High.
                if (_criticalPressureSamples >= CriticalEnterSampleCount)
                {
                    SetLevel(
                        PerformancePressureLevel.Critical,
                        "FPS stayed below the learned critical ratio");
                    return;
                }

                // With a 60 FPS baseline, leaving High needs 32 consecutive samples at 54 FPS or
                // more; one lower sample starts the count over.
                _recoverySamples = _smoothedFps >= _baselineFps * HighRecoveryRatio
                    ? _recoverySamples + 1
                    : 0;

                if (_recoverySamples >= HighRecoverySampleCount)
                {
                    SetLevel(
                        PerformancePressureLevel.Normal,
                        "FPS recovered toward the learned baseline");
                }
                break;

            case PerformancePressureLevel.Critical:
                // Critical only steps down to High, never directly to Normal, after 20 consecutive
                // samples at or above 86 % of baseline.
                _recoverySamples = _smoothedFps >= _baselineFps * CriticalRecoveryRatio
                    ? _recoverySamples + 1
                    : 0;

                if (_recoverySamples >= CriticalRecoverySampleCount)
                {
                    SetLevel(
                        PerformancePressureLevel.High,
                        "FPS recovered from critical pressure");
                }
                break;
        }
    }

    private void AccumulateBaselineSample(float windowFps, float now)
    {
        // The first sample of a window seeds min and max.
        if (_baselineWindowSampleCount == 0)
        {
            _baselineWindowMinFps = windowFps;
            _baselineWindowMaxFps = windowFps;
        }
        else
        {
            _baselineWindowMinFps = Mathf.Min(_baselineWindowMinFps, windowFps);
            _baselineWindowMaxFps = Mathf.Max(_baselineWindowMaxFps, windowFps);
        }

        _baselineWindowFpsSum += windowFps;
        _baselineWindowSampleCount++;

        if (_baselineWindowSampleCount < BaselineSamplesPerWindow) return;

        float windowAverageFps = _baselineWindowFpsSum / _baselineWindowSampleCount;
        // Example: an average of 60 is stable only if every sample lay between 49.2 and 70.8 FPS.
        bool stableWindow =
            _baselineWindowMinFps >= windowAverageFps * StableWindowLowerRatio &&
            _baselineWindowMaxFps <= windowAverageFps * StableWindowUpperRatio;

        // The accumulator is reset whether or not the window is kept, so windows never overlap.
        ResetBaselineAccumulator();
        if (!stableWindow) return;

        _stableBaselineWindows[_stableBaselineWindowWriteIndex] = windowAverageFps;
        _stableBaselineWindowWriteIndex =
            (_stableBaselineWindowWriteIndex + 1) % BaselineWindowCapacity;
        // The count stops at 20 once the ring is full, and the oldest window is then overwritten.
        _stableBaselineWindowCount =
            Math.Min(BaselineWindowCapacity, _stableBaselineWindowCount + 1);

        // At least 12 stable windows, about 24 s of steady sampling, are needed before any
        // baseline candidate.
        if (_stableBaselineWindowCount < MinimumBaselineWindowCount) return;

        float candidate = CalculateBaselineCandidate();

        // The first baseline is taken as is and saved immediately.
        if (_baselineFps <= 0f)
        {
            _baselineFps = candidate;
            TrafficControlPerformance.UpdateMeasurements(_smoothedFps, _baselineFps);
            PersistLearnedProfile(now, forceWrite: true);

            TrafficControlLog.Info(
                $"[PTC_PERF] Learned initial baseline {_baselineFps:0.0} FPS. " +
                $"High<{_baselineFps * HighTriggerRatio:0.0} " +
                $"Critical<{_baselineFps * CriticalTriggerRatio:0.0}.");
            return;
        }

        // Afterwards the baseline only rises here: a candidate must exceed it by more than 1 %,
        // and each step is capped at the larger of 0.5 FPS and 0.5 % of baseline. From 60 with a
        // candidate of 70 the step is 0.5, giving 60.5. It is lowered only through a profile clear
        // or relearn.
        if (candidate <= _baselineFps * 1.01f) return;

        float maximumStep = Mathf.Max(0.5f, _baselineFps * 0.005f);
        _baselineFps = Mathf.Min(candidate, _baselineFps + maximumStep);
        TrafficControlPerformance.UpdateMeasurements(_smoothedFps, _baselineFps);
        PersistLearnedProfile(now, forceWrite: false);
    }

    private float CalculateBaselineCandidate()
    {
        // Copies only the filled slots; their order in the ring does not matter because the copy
        // is sorted.
        for (int index = 0; index < _stableBaselineWindowCount; index++)
            _baselineSortScratch[index] = _stableBaselineWindows[index];

        Array.Sort(_baselineSortScratch, 0, _stableBaselineWindowCount);
        // Index round((count − 1) × 0.65): 7 of 0 to 11 for 12 windows, 12 of 0 to 19 for 20.
        int percentileIndex = Mathf.RoundToInt(
            (_stableBaselineWindowCount - 1) * BaselinePercentile);

        return Mathf.Clamp(_baselineSortScratch[percentileIndex], MinimumValidFps, MaximumValidFps);
    }

    private void InitializeEnvironmentProfile(float now, string fingerprint = null)
    {
        // Tick passes the fingerprint it just built; other callers let it be built here.
        fingerprint ??= BuildEnvironmentFingerprint();

        string storedFingerprint = _config?.LearnedProfileFingerprint.Value ?? string.Empty;
        float storedBaselineFps = _config?.LearnedBaselineFps.Value ?? 0f;
        // A stored baseline is reused only for an identical fingerprint and a value of at least 5
        // FPS.
        bool matchingProfile =
            string.Equals(fingerprint, storedFingerprint, StringComparison.Ordinal) &&
            !float.IsNaN(storedBaselineFps) &&
            storedBaselineFps >= MinimumValidFps;

        _environmentFingerprint = fingerprint;
        _profileInitialized = true;
        _baselineFps = matchingProfile
            ? Mathf.Clamp(storedBaselineFps, MinimumValidFps, MaximumValidFps)
            : 0f;
        _lastPersistedBaselineFps = _baselineFps;
        _latestWindowFps = 0f;
        _smoothedFps = 0f;
        // Every re-initialization restarts the warmup and clears collected windows, so a relearned
        // baseline needs the full warmup plus 12 stable windows.
        _monitoringStartsAt = now + InitialWarmupSeconds;
        _nextSampleAt = _monitoringStartsAt;
        _nextEnvironmentCheckAt = now + EnvironmentCheckInterval;
        _nextBaselinePersistAt = now + BaselinePersistInterval;

        ResetSampleAnchor();
        ResetPressureCounters();
        ClearBaselineLearningState();
        SetLevel(
            PerformancePressureLevel.Normal,
            matchingProfile
                ? "performance profile initialized"
                : "graphics profile changed; learning a new baseline");
        TrafficControlPerformance.UpdateMeasurements(0f, _baselineFps);

        // A non-matching profile overwrites the stored pair at once, so the old baseline is not
        // reused for this fingerprint.
        if (!matchingProfile && _config != null)
        {
            _config.LearnedBaselineFps.Value = 0f;
            _config.LearnedProfileFingerprint.Value = fingerprint;
        }

        TrafficControlLog.Info(matchingProfile
            ? $"[PTC_PERF] Loaded baseline {_baselineFps:0.0} FPS; sampling at 4 Hz."
            : "[PTC_PERF] No matching graphics profile; learning a baseline after warmup.");
    }

    private static string BuildEnvironmentFingerprint()
    {
        try
        {
            // Any change to GPU, window size, display mode, fullscreen, quality level, vsync or
            // target frame rate yields a different string and triggers relearning on the next
            // environment check.
            return $"GPU={SystemInfo.graphicsDeviceName}|" +
                   $"Screen={Screen.width}x{Screen.height}|" +
                   $"Display={Screen.currentResolution}|Fullscreen={Screen.fullScreen}|" +
                   $"Quality={QualitySettings.GetQualityLevel()}|" +
                   $"VSync={QualitySettings.vSyncCount}|" +
                   $"Target={Application.targetFrameRate}";
        }
        catch (Exception exception)
        {
            TrafficControlLog.InfoRateLimited(
                "Performance:EnvironmentFingerprint",
                $"[PTC_PERF] Could not read graphics profile: {exception.Message}",
                DiagnosticInterval);
            // A fixed fallback string means repeated failures still match each other and keep the
            // baseline.
            return "GraphicsEnvironmentUnavailable";
        }
    }

    private void PersistLearnedProfile(float now, bool forceWrite)
    {
        // Nothing is written until a baseline of at least 5 FPS exists.
        if (_config == null || !_profileInitialized || _baselineFps < MinimumValidFps) return;

        // A material change is at least the larger of 2 FPS and 2 % of the last saved value: from
        // 60 that is 2 FPS, from 150 it is 3 FPS.
        bool changedMaterially = _lastPersistedBaselineFps <= 0f ||
            Mathf.Abs(_baselineFps - _lastPersistedBaselineFps) >=
            Mathf.Max(2f, _lastPersistedBaselineFps * 0.02f);

        // Unforced writes need both the 60 s interval to have passed and a material change.
        if (!forceWrite && (now < _nextBaselinePersistAt || !changedMaterially))
            return;

        // Each stored field is assigned only when it differs from the current state, the baseline
        // by 0.05 FPS or more.
        if (!string.Equals(
                _config.LearnedProfileFingerprint.Value,
                _environmentFingerprint,
                StringComparison.Ordinal))
        {
            _config.LearnedProfileFingerprint.Value = _environmentFingerprint;
        }

        if (Mathf.Abs(_config.LearnedBaselineFps.Value - _baselineFps) >= 0.05f)
            _config.LearnedBaselineFps.Value = _baselineFps;

        _lastPersistedBaselineFps = _baselineFps;
        _nextBaselinePersistAt = now + BaselinePersistInterval;
    }

    private void RunMaintenance(float now)
    {
        // Audio state pruning is driven from here every 10 s, so it runs only on ticks that reach
        // sampling.
        if (now >= _nextAudioStatePruneAt)
        {
            _nextAudioStatePruneAt = now + AudioStatePruneInterval;
            TrafficControlPerformance.PruneAudioState(now, AudioStatePruneInterval);
        }

        if (_config?.PerformanceDiagnosticsEnabled.Value != true || now < _nextDiagnosticAt) return;

        _nextDiagnosticAt = now + DiagnosticInterval;
        // Confidence is stable windows over the 12 needed, capped at 100 %: 6 windows reads 50 %.
        float confidence = Mathf.Clamp01(
            _stableBaselineWindowCount / (float)MinimumBaselineWindowCount) * 100f;

        TrafficControlLog.Info(
            $"[PTC_PERF] Level={TrafficControlPerformance.Level} FPS={_smoothedFps:0.0} " +
            $"WindowFPS={_latestWindowFps:0.0} Baseline={_baselineFps:0.0} " +
            $"Confidence={confidence:0}% " +
            $"DeniedPhysics={TrafficControlPerformance.DeniedPhysicsQueries} " +
            $"DeniedVisual={TrafficControlPerformance.DeniedVisualSpawns} " +
            $"DeniedAudio={TrafficControlPerformance.DeniedAudioEvents}.");
    }

    private void HandleAdaptiveSettingsChanged()
    {
        ResetPressureCounters();
        SuspendSampling();

        // Normal is forced only when disabled with no benchmark override set, since an override
        // keeps its own level in Tick.
        if (!AdaptivePerformanceEnabled &&
            !TryGetBenchmarkPressure(out _))
        {
            SetLevel(PerformancePressureLevel.Normal, "disabled by config");
        }
    }

    private void HandleBenchmarkOverrideChanged()
    {
        ResetPressureCounters();
        SuspendSampling();
    }

    private bool TryGetBenchmarkPressure(out PerformancePressureLevel level)
    {
        // Value 1 forces Normal, 2 High, 3 Critical; any other value means no override.
        level = PerformancePressureLevel.Normal;
        int value = _config?.BenchmarkForcedPressureLevel.Value ?? 0;
        switch (value)
        {
            case 1:
                return true;
            case 2:
                level = PerformancePressureLevel.High;
                return true;
            case 3:
                level = PerformancePressureLevel.Critical;
                return true;
            default:
                return false;
        }
    }

    private void HandleResetRequested()
    {
        // Clearing the flag afterwards leaves the request consumed.
        if (_config?.ResetLearnedBaseline.Value != true) return;

        ClearLearnedProfile("config reset requested");
        _config.ResetLearnedBaseline.Value = false;
    }

    private void ClearLearnedProfile(string reason)
    {
        // With the profile marked uninitialized, the next in-level Tick rebuilds it; the emptied
        // stored fingerprint never equals a built one, so a new baseline is learned.
        _profileInitialized = false;
        _environmentFingerprint = string.Empty;
        _baselineFps = 0f;
        _lastPersistedBaselineFps = 0f;
        _latestWindowFps = 0f;
        _smoothedFps = 0f;

        SuspendSampling();
        ResetPressureCounters();
        ClearBaselineLearningState();

        if (_config != null)
        {
            _config.LearnedBaselineFps.Value = 0f;
            _config.LearnedProfileFingerprint.Value = string.Empty;
        }

        SetLevel(PerformancePressureLevel.Normal, reason);
        TrafficControlPerformance.UpdateMeasurements(0f, 0f);
        TrafficControlLog.Info($"[PTC_PERF] Cleared learned baseline. Reason={reason}.");
    }

    private void SuspendSampling()
    {
        // Zeroing the start time makes Tick schedule a fresh warmup; pressure counters are kept
        // unless the caller clears them.
        _monitoringStartsAt = 0f;
        _nextSampleAt = 0f;
        ResetSampleAnchor();
        ResetBaselineAccumulator();
    }

    private void ResetSampleAnchor()
    {
        _sampleAnchorSet = false;
        _lastSampleRealtime = 0f;
        _lastSampleFrame = 0;
    }

    private void ResetPressureCounters()
    {
        _highPressureSamples = 0;
        _criticalPressureSamples = 0;
        _recoverySamples = 0;
    }

    private void ResetBaselineAccumulator()
    {
        _baselineWindowFpsSum = 0f;
        _baselineWindowMinFps = 0f;
        _baselineWindowMaxFps = 0f;
        _baselineWindowSampleCount = 0;
    }

    /// <summary>
    /// Unlike ResetBaselineAccumulator, this also discards all stored stable windows.
    /// </summary>
    private void ClearBaselineLearningState()
    {
        ResetBaselineAccumulator();
        Array.Clear(_stableBaselineWindows, 0, _stableBaselineWindows.Length);
        Array.Clear(_baselineSortScratch, 0, _baselineSortScratch.Length);
        _stableBaselineWindowCount = 0;
        _stableBaselineWindowWriteIndex = 0;
    }

    private void SetLevel(PerformancePressureLevel level, string reason)
    {
        // Repeated calls with the current level are no-ops, so the per-tick calls in Tick's early
        // branches do not keep resetting counters or logging.
        if (TrafficControlPerformance.Level == level) return;

        PerformancePressureLevel oldLevel = TrafficControlPerformance.Level;
        // Changing level clears all consecutive counters, so each new level starts its entry and
        // recovery counts from zero.
        ResetPressureCounters();
        TrafficControlPerformance.UpdateMeasurements(_smoothedFps, _baselineFps);
        TrafficControlPerformance.SetPressure(level);

        TrafficControlLog.Info(
            $"[PTC_PERF] Pressure {oldLevel} -> {level}. FPS={_smoothedFps:0.0}, " +
            $"Baseline={_baselineFps:0.0}. Reason={reason}.");
    }
}
