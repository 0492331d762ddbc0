/*
 * Lowers fog quality on PreLitVolume and throttles its command collection, but only while a level
 * is active, the feature is enabled and performance pressure is critical. Configure stores the
 * config and subscribes to pressure and setting changes; each change resets the cadence and then
 * either reapplies or restores quality. ShouldCollectCommands, called from the Harmony prefix,
 * allows collection right away after a forced update, a change in fog-transition state or a change
 * in fog sphere count, and otherwise at most once per VolumeUpdateHz interval. FogQualityState
 * records each volume's original values so they can be put back later. Allowed and skipped calls
 * are counted until ConsumeSnapshot reads them and resets them.
 */
using System;
using System.Collections.Generic;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Core;
using UnityEngine;

namespace PerformanceTrafficControl.Optimization;

internal static class FogOptimizationRuntime
{
    /// <summary>
    /// Keyed by Unity instance ID. An entry is made the first time a volume is seen and is kept
    /// until OnLevelExited clears the map.
    /// </summary>
    private static readonly Dictionary<int, FogQualityState> QualityStates = [];
    private static TrafficControlConfig? s_config;
    private static bool s_levelActive;
    /// <summary>
    /// Starts true so that the first collection after load is never skipped.
    /// </summary>
    private static bool s_forceNextUpdate = true;
    private static bool s_lastTransition;
    private static bool s_hasTransitionSample;
    /// <summary>
    /// Unscaled time after which the next collection is allowed. Zero means the next call passes
    /// the time test.
    /// </summary>
    private static float s_nextCollectAt;
    /// <summary>
    /// Starts at -1 because the sampled count is never negative, so the first sample always counts
    /// as a change.
    /// </summary>
    private static int s_lastActiveFogSphereCount = -1;
    private static long s_commandsAllowed;
    private static long s_commandsSkipped;

    internal static bool Enabled => s_config?.FogOptimizationEnabled.Value == true;

    /// <summary>
    /// All three conditions must hold. Outside a critical level every caller sees vanilla
    /// behaviour.
    /// </summary>
    internal static bool Active => Enabled && s_levelActive && TrafficControlPerformance.IsCritical;

    internal static void Configure(TrafficControlConfig config)
    {
        s_config = config;
        // Each call adds another full set of handlers, so this is meant to run once.
        TrafficControlPerformance.PressureChanged += OnPressureChanged;
        config.FogOptimizationEnabled.SettingChanged += (_, _) => ReapplySettings();
        config.FogHighVolumeUpdateHz.SettingChanged += (_, _) => ReapplySettings();
        config.FogCriticalVolumeUpdateHz.SettingChanged += (_, _) => ReapplySettings();
        config.FogHighAaCount.SettingChanged += (_, _) => ReapplySettings();
        config.FogCriticalAaCount.SettingChanged += (_, _) => ReapplySettings();
        config.FogHighIndirectBlurSamples.SettingChanged += (_, _) => ReapplySettings();
        config.FogCriticalIndirectBlurSamples.SettingChanged += (_, _) => ReapplySettings();
        config.FogDisablePostBlurCritical.SettingChanged += (_, _) => ReapplySettings();
    }

    /// <summary>
    /// Works on PreLitVolume.Current on every in-level tick, so quality is applied even on frames
    /// where no collection happens.
    /// </summary>
    internal static void Tick(float now, bool isInLevel)
    {
        if (!isInLevel)
        {
            return;
        }

        try
        {
            var current = PreLitVolume.Current;
            if (current != null)
            {
                RegisterVolume(current);
                ApplyQuality(current);
            }
        }
        catch
        {
            // We never create a synthetic volume. A transient game lookup failure
            // simply leaves the vanilla state untouched.
        }
    }

    internal static void OnLevelEntered()
    {
        s_levelActive = true;
        ResetCadence();
        ResetCounters();
    }

    internal static void OnLevelExited()
    {
        s_levelActive = false;
        // Originals must be restored before the map is cleared, because clearing first would lose
        // the values to restore.
        RestoreQuality();
        QualityStates.Clear();
        ResetCadence();
        ResetCounters();
    }

    /// <summary>
    /// Returning true lets the vanilla CollectCommands run, and returning false skips it for this
    /// frame.
    /// </summary>
    internal static bool ShouldCollectCommands(PreLitVolume? volume)
    {
        // When inactive or given no volume, the call is always allowed, so the allowed counter
        // also covers non-throttled frames.
        if (!Active || volume == null)
        {
            s_commandsAllowed++;
            return true;
        }

        try
        {
            RegisterVolume(volume);
            ApplyQuality(volume);

            var manager = EnvironmentStateManager.Current;
            bool transition = manager?.m_hasOngoingFogTransition == true;
            // Right after ResetCadence, s_hasTransitionSample is false, so the first sample always
            // forces a collection.
            bool transitionChanged = !s_hasTransitionSample || transition != s_lastTransition;
            s_hasTransitionSample = true;
            s_lastTransition = transition;

            int activeSpheres = PreLitVolume.s_activeFogSpheres?.Count ?? 0;
            bool sphereCountChanged = activeSpheres != s_lastActiveFogSphereCount;
            s_lastActiveFogSphereCount = activeSpheres;

            float now = Time.unscaledTime;
            // For example, at 10 Hz a collection at t=5.0 sets the next time to 5.1. A call at
            // 5.05 is skipped unless forced or a change was seen. The 0.0001 tolerance lets a call
            // at almost exactly 5.1 pass despite float rounding.
            bool cadenceReady = s_forceNextUpdate
                || transitionChanged
                || sphereCountChanged
                || now + 0.0001f >= s_nextCollectAt;
            if (!cadenceReady)
            {
                s_commandsSkipped++;
                return false;
            }

            s_forceNextUpdate = false;
            // At 10 Hz this adds 0.1 s. The 120 Hz upper clamp gives about 0.0083 s and the 1 Hz
            // lower clamp gives 1 s.
            s_nextCollectAt = now + (1f / VolumeUpdateHz);
            s_commandsAllowed++;
            return true;
        }
        catch
        {
            // Any failure in the checks falls back to allowing collection, so fog is never left
            // uncollected because of an error.
            s_commandsAllowed++;
            return true;
        }
    }

    internal static void ForceNextUpdate()
    {
        s_forceNextUpdate = true;
        // Zeroing the next time as well means the time test also passes, even if the flag is
        // cleared by another path first.
        s_nextCollectAt = 0f;
    }

    /// <summary>
    /// Returns -1 for any quality field when there is no current volume or it cannot be read.
    /// Counters restart after each call, so every snapshot covers only the period since the
    /// previous one.
    /// </summary>
    internal static FogOptimizationSnapshot ConsumeSnapshot()
    {
        int aa = -1;
        int blur = -1;
        int postBlur = -1;
        try
        {
            var volume = PreLitVolume.Current;
            if (volume != null)
            {
                aa = volume.FogAACount;
                blur = volume.IndirectBlurSamples;
                postBlur = volume.FogPostBlur;
            }
        }
        catch
        {
            // Diagnostics must continue after level transitions.
        }

        var snapshot = new FogOptimizationSnapshot(s_commandsAllowed, s_commandsSkipped, aa, blur, postBlur);
        ResetCounters();
        return snapshot;
    }

    private static float VolumeUpdateHz
    {
        get
        {
            // Falls back to 10 when there is no config and also when the configured value is NaN,
            // which Clamp would not handle.
            float value = s_config?.FogCriticalVolumeUpdateHz.Value ?? 10f;
            return float.IsNaN(value) ? 10f : Mathf.Clamp(value, 1f, 120f);
        }
    }

    /// <summary>
    /// Both pressure levels are ignored. Any transition resets the cadence and re-evaluates Active.
    /// </summary>
    private static void OnPressureChanged(
        PerformancePressureLevel previous,
        PerformancePressureLevel current)
    {
        ResetCadence();
        ApplyQualityToCurrent();
    }

    private static void ReapplySettings()
    {
        ResetCadence();
        ApplyQualityToCurrent();
    }

    private static void ApplyQualityToCurrent()
    {
        // Leaving the active state, for example when pressure drops below critical, restores the
        // original values.
        if (!Active)
        {
            RestoreQuality();
            return;
        }

        try
        {
            var volume = PreLitVolume.Current;
            if (volume != null)
            {
                RegisterVolume(volume);
                ApplyQuality(volume);
            }
        }
        catch
        {
            // The next render tick acts as a safe retry.
        }
    }

    private static void RegisterVolume(PreLitVolume volume)
    {
        try
        {
            int id = volume.GetInstanceID();
            // Originals are captured only the first time a volume is seen. Later calls never
            // overwrite them.
            if (!QualityStates.ContainsKey(id))
            {
                QualityStates[id] = new FogQualityState(volume);
            }
        }
        catch
        {
            // Keep the original object untouched when its fields cannot be read.
        }
    }

    private static void ApplyQuality(PreLitVolume volume)
    {
        if (!Active)
        {
            RestoreQuality();
            return;
        }

        try
        {
            // Registration swallows read failures, so the second lookup can still miss. In that
            // case the volume is left as it is.
            if (!QualityStates.TryGetValue(volume.GetInstanceID(), out var state))
            {
                RegisterVolume(volume);
                if (!QualityStates.TryGetValue(volume.GetInstanceID(), out state))
                {
                    return;
                }
            }

            int maximumAa = TrafficControlPerformance.IsCritical
                ? s_config?.FogCriticalAaCount.Value ?? 1
                : s_config?.FogHighAaCount.Value ?? 2;
            int maximumBlur = TrafficControlPerformance.IsCritical
                ? s_config?.FogCriticalIndirectBlurSamples.Value ?? 1
                : s_config?.FogHighIndirectBlurSamples.Value ?? 2;
            bool disablePostBlur = TrafficControlPerformance.IsCritical
                && (s_config?.FogDisablePostBlurCritical.Value ?? true);

            // Caps are clamped to 1–8 for AA and 0–8 for blur before use. A real change forces the
            // next collection so the new values are rendered promptly.
            if (state.Apply(Mathf.Clamp(maximumAa, 1, 8), Mathf.Clamp(maximumBlur, 0, 8), disablePostBlur))
            {
                ForceNextUpdate();
            }
        }
        catch
        {
            // The volume may have been partially destroyed during a level transition.
        }
    }

    private static void RestoreQuality()
    {
        bool changed = false;
        foreach (var state in QualityStates.Values)
        {
            changed |= state.Restore();
        }

        if (changed)
        {
            ForceNextUpdate();
        }
    }

    private static void ResetCadence()
    {
        s_forceNextUpdate = true;
        s_nextCollectAt = 0f;
        s_hasTransitionSample = false;
        // Together with the cleared transition sample, this makes the next ShouldCollectCommands
        // call treat both inputs as changed.
        s_lastActiveFogSphereCount = -1;
    }

    private static void ResetCounters()
    {
        s_commandsAllowed = 0;
        s_commandsSkipped = 0;
    }

    /// <summary>
    /// Holds one volume's original quality values and the values last written, so that only values
    /// this code set are ever changed or restored.
    /// </summary>
    private sealed class FogQualityState
    {
        internal FogQualityState(PreLitVolume volume)
        {
            Volume = volume;
            OriginalAa = volume.FogAACount;
            OriginalBlur = volume.IndirectBlurSamples;
            OriginalPostBlur = volume.FogPostBlur;
            AppliedAa = OriginalAa;
            AppliedBlur = OriginalBlur;
            AppliedPostBlur = OriginalPostBlur;
        }

        internal PreLitVolume Volume { get; }
        internal int OriginalAa { get; }
        internal int OriginalBlur { get; }
        internal int OriginalPostBlur { get; }
        internal int AppliedAa { get; private set; }
        internal int AppliedBlur { get; private set; }
        internal int AppliedPostBlur { get; private set; }

        internal bool Apply(int maximumAa, int maximumBlur, bool disablePostBlur)
        {
            bool changed = false;
            try
            {
                // Targets never exceed the original. For example, original AA 4 with cap 1 gives
                // 1, and original AA 1 with cap 2 stays 1.
                int targetAa = Math.Min(OriginalAa, maximumAa);
                int targetBlur = Math.Min(OriginalBlur, maximumBlur);
                int targetPostBlur = disablePostBlur ? 0 : OriginalPostBlur;

                // A field is written only if it still holds the original or the last applied
                // value. If the game has set some other value, such as 6 when the original was 4
                // and the applied value 1, that value is left alone.
                if (Volume.FogAACount == OriginalAa || Volume.FogAACount == AppliedAa)
                {
                    changed |= Volume.FogAACount != targetAa;
                    Volume.FogAACount = targetAa;
                    AppliedAa = targetAa;
                }

                if (Volume.IndirectBlurSamples == OriginalBlur || Volume.IndirectBlurSamples == AppliedBlur)
                {
                    changed |= Volume.IndirectBlurSamples != targetBlur;
                    Volume.IndirectBlurSamples = targetBlur;
                    AppliedBlur = targetBlur;
                }

                if (Volume.FogPostBlur == OriginalPostBlur || Volume.FogPostBlur == AppliedPostBlur)
                {
                    changed |= Volume.FogPostBlur != targetPostBlur;
                    Volume.FogPostBlur = targetPostBlur;
                    AppliedPostBlur = targetPostBlur;
                }
            }
            catch
            {
                // A failed write must not crash the game.
            }

            return changed;
        }

        internal bool Restore()
        {
            bool changed = false;
            try
            {
                // A field is restored only if it still holds the value written here, so outside
                // changes survive.
                if (Volume.FogAACount == AppliedAa)
                {
                    changed |= Volume.FogAACount != OriginalAa;
                    Volume.FogAACount = OriginalAa;
                }

                if (Volume.IndirectBlurSamples == AppliedBlur)
                {
                    changed |= Volume.IndirectBlurSamples != OriginalBlur;
                    Volume.IndirectBlurSamples = OriginalBlur;
                }

                if (Volume.FogPostBlur == AppliedPostBlur)
                {
                    changed |= Volume.FogPostBlur != OriginalPostBlur;
                    Volume.FogPostBlur = OriginalPostBlur;
                }

                // Applied values are reset to the originals even for fields that were not
                // restored, so a later Apply compares against the originals.
                AppliedAa = OriginalAa;
                AppliedBlur = OriginalBlur;
                AppliedPostBlur = OriginalPostBlur;
            }
            catch
            {
                // Ignore cleanup races when the scene renderer is destroyed.
            }

            return changed;
        }
    }
}

/// <summary>
/// Counts of allowed and skipped collections plus the current volume's AA, blur and post-blur
/// values, where -1 means the value could not be read.
/// </summary>
internal readonly struct FogOptimizationSnapshot
{
    internal FogOptimizationSnapshot(long commandsAllowed, long commandsSkipped, int aa, int blur, int postBlur)
    {
        CommandsAllowed = commandsAllowed;
        CommandsSkipped = commandsSkipped;
        Aa = aa;
        Blur = blur;
        PostBlur = postBlur;
    }

    internal long CommandsAllowed { get; }
    internal long CommandsSkipped { get; }
    internal int Aa { get; }
    internal int Blur { get; }
    internal int PostBlur { get; }
}
