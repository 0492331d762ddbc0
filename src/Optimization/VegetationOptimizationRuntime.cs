/*
 * Throttles vegetation instanced rendering while pressure passes the IsHighOrWorse check, and
 * lowers draw distance, shadows and wind on the descriptors those features share. Patches feed
 * lifecycle events into Register and Unregister, which keep one VegetationState per feature and
 * one DescriptorState per descriptor. The update prefixes then ask this class whether each
 * original call should run. Tick polls the local player's zone, so features in that zone refresh
 * faster than remote ones. Pressure and setting changes reschedule every feature and reapply
 * descriptors, and level exit restores descriptors before both dictionaries are cleared.
 */
using System;
using System.Collections.Generic;
using Agents;
using IRF;
using LevelGeneration;
using Player;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Core;
using UnityEngine;

namespace PerformanceTrafficControl.Optimization;

internal static class VegetationOptimizationRuntime
{
    /// <summary>
    /// The zone is polled at most ten times a second rather than every frame.
    /// </summary>
    private const float ZoneCheckInterval = 0.1f;
    /// <summary>
    /// Kept squared so HasCameraMoved can compare sqrMagnitude directly: a move of 0.25 units or
    /// more (0.0625 squared) counts as movement.
    /// </summary>
    private const float CameraMoveThresholdSqr = 0.25f * 0.25f;
    /// <summary>
    /// In degrees, as compared with Quaternion.Angle.
    /// </summary>
    private const float CameraAngleThreshold = 2f;
    /// <summary>
    /// Caps how much skipped animation time one allowed renderer update can replay, so a long gap
    /// jumps ahead by at most a quarter second.
    /// </summary>
    private const float MaximumAccumulatedDeltaTime = 0.25f;

    /// <summary>
    /// Keyed by the feature's Unity instance id. Register creates the entries, and Unregister or
    /// level exit removes them.
    /// </summary>
    private static readonly Dictionary<int, VegetationState> States = new();
    /// <summary>
    /// Keyed by descriptor instance id, so features that share a descriptor also share one
    /// DescriptorState and its captured originals. Entries last until level exit.
    /// </summary>
    private static readonly Dictionary<int, DescriptorState> Descriptors = new();
    private static TrafficControlConfig? s_config;
    private static bool s_levelActive;
    /// <summary>
    /// Zero means the zone is unknown, and IsCurrentZone then treats every feature as being in the
    /// current zone.
    /// </summary>
    private static int s_currentZoneInstanceId;
    private static float s_nextZoneCheckAt;
    /// <summary>
    /// These count calls since the last ConsumeSnapshot and are zeroed there and on level exit.
    /// </summary>
    private static long s_lateUpdateAllowed;
    private static long s_lateUpdateSkipped;
    private static long s_rendererUpdateAllowed;
    private static long s_rendererUpdateSkipped;

    internal static bool Enabled => s_config?.VegetationOptimizationEnabled.Value ?? false;
    /// <summary>
    /// Every optimization depends on this flag. When it is false, each prefix lets the original
    /// run, and ApplyDescriptorQuality restores the descriptors.
    /// </summary>
    internal static bool Active => Enabled && s_levelActive && TrafficControlPerformance.IsHighOrWorse;

    /// <summary>
    /// Hidden and remote rate changes only reschedule, because those rates are read only by the
    /// scheduling methods. The other settings also reapply descriptor quality.
    /// </summary>
    internal static void Configure(TrafficControlConfig config)
    {
        s_config = config;
        TrafficControlPerformance.PressureChanged += OnPressureChanged;
        config.VegetationOptimizationEnabled.SettingChanged += (_, _) => ReapplySettings();
        config.VegetationFreezeAnimationUnderPressure.SettingChanged += (_, _) => ReapplySettings();
        config.VegetationHighVisibleUpdateHz.SettingChanged += (_, _) => ReapplySettings();
        config.VegetationCriticalVisibleUpdateHz.SettingChanged += (_, _) => ReapplySettings();
        config.VegetationHighHiddenUpdateHz.SettingChanged += (_, _) => ResetSchedules();
        config.VegetationCriticalHiddenUpdateHz.SettingChanged += (_, _) => ResetSchedules();
        config.VegetationHighRemoteUpdateHz.SettingChanged += (_, _) => ResetSchedules();
        config.VegetationCriticalRemoteUpdateHz.SettingChanged += (_, _) => ResetSchedules();
        config.VegetationHighDistanceScale.SettingChanged += (_, _) => ReapplySettings();
        config.VegetationCriticalDistanceScale.SettingChanged += (_, _) => ReapplySettings();
        config.VegetationDisableShadowsCritical.SettingChanged += (_, _) => ReapplySettings();
    }

    /// <summary>
    /// Runs every frame but checks the zone only after the 0.1 s interval has passed. On a zone
    /// change, ForceNextUpdate is set on each feature in the new zone and cleared on all others, so
    /// the player's new surroundings refresh on their next update.
    /// </summary>
    internal static void Tick(float now, bool isInLevel)
    {
        if (!isInLevel || now < s_nextZoneCheckAt)
            return;

        s_nextZoneCheckAt = now + ZoneCheckInterval;
        var zoneInstanceId = GetCurrentZoneInstanceId();
        if (zoneInstanceId == s_currentZoneInstanceId)
            return;

        s_currentZoneInstanceId = zoneInstanceId;
        foreach (var state in States.Values)
            state.ForceNextUpdate = IsCurrentZone(state.Instance);
    }

    internal static void OnLevelEntered()
    {
        s_levelActive = true;
        // The zone stays unknown until the first Tick poll, so the schedules set below treat every
        // feature as being in the current zone.
        s_currentZoneInstanceId = 0;
        s_nextZoneCheckAt = 0f;
        ResetSchedules();
        ApplyDescriptorQuality();
    }

    internal static void OnLevelExited()
    {
        s_levelActive = false;
        // Restore must run before Descriptors is cleared, because the DescriptorState entries hold
        // the original values. Clearing first would leave descriptors at their reduced settings.
        RestoreDescriptors();
        States.Clear();
        Descriptors.Clear();
        s_currentZoneInstanceId = 0;
        s_nextZoneCheckAt = 0f;
        ResetCounters();
    }

    /// <summary>
    /// Called from OnEnable and Rebuild, and on demand from the update prefixes. Only features that
    /// the classifier accepts as vegetation are tracked.
    /// </summary>
    internal static void Register(InstancedRenderFeature? irf)
    {
        if (!VegetationClassifier.IsVegetation(irf, out var descriptorName) || irf == null)
            return;

        // Any failure is swallowed so the patched game method still runs.
        try
        {
            var key = irf.GetInstanceID();
            // A feature registered again keeps its existing phase and schedule. Only its instance
            // reference is refreshed.
            if (!States.TryGetValue(key, out var state))
            {
                state = new VegetationState(irf, descriptorName, key);
                States[key] = state;
            }
            else
            {
                state.Instance = irf;
            }

            var descriptor = RegisterDescriptor(irf.Descriptor);
            // Outside Active, the descriptor is only recorded. Its values change later, when
            // ApplyDescriptorQuality runs after pressure rises.
            if (Active)
            {
                InitializeSchedule(state, Time.unscaledTime);
                descriptor?.Apply(
                    DistanceScale,
                    TrafficControlPerformance.IsCritical && (s_config?.VegetationDisableShadowsCritical.Value ?? true),
                    FreezeAnimation);
                try { irf.Renderer?.ResetCulling(true); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drops only the per-feature state. Its descriptor stays in Descriptors so it can still be
    /// restored on level exit.
    /// </summary>
    internal static void Unregister(InstancedRenderFeature? irf)
    {
        if (irf == null)
            return;

        try
        {
            States.Remove(irf.GetInstanceID());
        }
        catch
        {
        }
    }

    /// <summary>
    /// A false return skips the feature's own LateUpdate. Shown features always run. Hidden ones
    /// run at HiddenUpdateHz in the player's zone and at RemoteUpdateHz elsewhere. An untracked
    /// feature is registered on the spot, and if it is not vegetation the original runs.
    /// </summary>
    internal static bool ShouldRunLateUpdate(InstancedRenderFeature? irf)
    {
        if (!Active || irf == null)
            return true;

        try
        {
            if (!States.TryGetValue(irf.GetInstanceID(), out var state))
            {
                Register(irf);
                if (!States.TryGetValue(irf.GetInstanceID(), out state))
                    return true;
            }

            // A forced update runs once, and the hidden schedule then restarts from now.
            if (state.ForceNextUpdate)
            {
                state.ForceNextUpdate = false;
                ScheduleNextLateUpdate(state, Time.unscaledTime, IsCurrentZone(irf));
                s_lateUpdateAllowed++;
                return true;
            }

            if (irf.IsShown)
            {
                s_lateUpdateAllowed++;
                return true;
            }

            var now = Time.unscaledTime;
            // The 0.0001 s slack lets a call that lands on the scheduled time run, instead of
            // slipping a frame because of float rounding.
            if (now + 0.0001f < state.NextLateUpdateAt)
            {
                s_lateUpdateSkipped++;
                return false;
            }

            // With the Critical defaults, a hidden feature in the player's zone next runs after
            // 1/1 Hz = 1 s, and one elsewhere after 1/0.25 Hz = 4 s.
            ScheduleNextLateUpdate(state, now, IsCurrentZone(irf));
            s_lateUpdateAllowed++;
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A false return skips the renderer's Update for this frame. On allowed calls, deltaTime is
    /// rewritten so skipped time is not lost: it becomes the larger of the frame delta and the time
    /// accumulated since the last allowed call, or zero when animation is frozen.
    /// </summary>
    internal static bool PrepareRendererUpdate(
        InstancedRenderFeatureRenderer? renderer,
        ref float deltaTime,
        Camera? cullCamera)
    {
        if (!Active || renderer?.m_irf == null)
            return true;

        try
        {
            var irf = renderer.m_irf;
            if (!States.TryGetValue(irf.GetInstanceID(), out var state))
            {
                Register(irf);
                if (!States.TryGetValue(irf.GetInstanceID(), out state))
                    return true;
            }

            // Time accumulates on every call, including skipped ones. For example, at about 60 fps
            // with a 5 Hz visible rate, roughly twelve frames add up to about 0.2 s. That is under
            // the 0.25 s cap, so it is passed on in full.
            if (FreezeAnimation)
                state.AccumulatedDeltaTime = 0f;
            else
                state.AccumulatedDeltaTime = Mathf.Min(
                    MaximumAccumulatedDeltaTime,
                    state.AccumulatedDeltaTime + Mathf.Max(0f, deltaTime));

            var cameraMoved = HasCameraMoved(state, cullCamera);
            var now = Time.unscaledTime;
            // The update runs early when it is forced or when the cull camera moved or turned past
            // the thresholds, so culling keeps up with the view between scheduled updates.
            if (!state.ForceNextUpdate && !cameraMoved && now + 0.0001f < state.NextRendererUpdateAt)
            {
                s_rendererUpdateSkipped++;
                return false;
            }

            state.ForceNextUpdate = false;
            // The accumulated time already includes this frame, so it is the larger value unless
            // this frame alone exceeds the 0.25 s cap. For example, a single 0.4 s frame passes
            // 0.4.
            deltaTime = FreezeAnimation ? 0f : Mathf.Max(deltaTime, state.AccumulatedDeltaTime);
            state.AccumulatedDeltaTime = 0f;
            // For example, VisibleUpdateHz 5 schedules the next renderer update 0.2 s ahead, and 2
            // Hz under Critical schedules it 0.5 s ahead.
            state.NextRendererUpdateAt = now + 1f / VisibleUpdateHz;
            // The camera is sampled only on allowed updates, so movement is measured against the
            // last camera pose the renderer actually used.
            CaptureCamera(state, cullCamera);
            s_rendererUpdateAllowed++;
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The controller is skipped only when animation freezing is on and its target is tracked
    /// vegetation. An untracked target is registered first and is skipped only if that succeeds.
    /// </summary>
    internal static bool ShouldRunControllerUpdate(IRFController? controller)
    {
        if (!Active || !FreezeAnimation || controller?.m_target == null)
            return true;

        try
        {
            var irf = controller.m_target;
            if (States.ContainsKey(irf.GetInstanceID()))
                return false;

            Register(irf);
            return !States.ContainsKey(irf.GetInstanceID());
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The counters cover the time since the previous call and are zeroed here. Registered is the
    /// current number of tracked features and is not reset.
    /// </summary>
    internal static VegetationOptimizationSnapshot ConsumeSnapshot()
    {
        var snapshot = new VegetationOptimizationSnapshot(
            States.Count,
            s_lateUpdateAllowed,
            s_lateUpdateSkipped,
            s_rendererUpdateAllowed,
            s_rendererUpdateSkipped);
        ResetCounters();
        return snapshot;
    }

    /// <summary>
    /// Rate of renderer updates, chosen by pressure level. With no config, the defaults shown
    /// apply. ClampHz keeps 1/hz finite, so the interval stays between about 8 ms and 2 s.
    /// </summary>
    private static float VisibleUpdateHz => ClampHz(
        TrafficControlPerformance.IsCritical
            ? s_config?.VegetationCriticalVisibleUpdateHz.Value ?? 2f
            : s_config?.VegetationHighVisibleUpdateHz.Value ?? 5f,
        0.5f,
        120f);

    /// <summary>
    /// Rate for hidden features in the player's zone: 0.25 to 60 Hz, which is 4 s down to about 17
    /// ms between LateUpdates.
    /// </summary>
    private static float HiddenUpdateHz => ClampHz(
        TrafficControlPerformance.IsCritical
            ? s_config?.VegetationCriticalHiddenUpdateHz.Value ?? 1f
            : s_config?.VegetationHighHiddenUpdateHz.Value ?? 2f,
        0.25f,
        60f);

    /// <summary>
    /// Rate for hidden features outside the player's zone: 0.25 to 30 Hz, which is 4 s down to
    /// about 33 ms between LateUpdates.
    /// </summary>
    private static float RemoteUpdateHz => ClampHz(
        TrafficControlPerformance.IsCritical
            ? s_config?.VegetationCriticalRemoteUpdateHz.Value ?? 0.25f
            : s_config?.VegetationHighRemoteUpdateHz.Value ?? 0.5f,
        0.25f,
        30f);

    /// <summary>
    /// Capped at 1, so the multiplier can only shorten MaxDistance. For example, 0.75 turns 200
    /// into 150.
    /// </summary>
    private static float DistanceScale => Mathf.Clamp(
        TrafficControlPerformance.IsCritical
            ? s_config?.VegetationCriticalDistanceScale.Value ?? 0.5f
            : s_config?.VegetationHighDistanceScale.Value ?? 0.75f,
        0.25f,
        1f);

    /// <summary>
    /// Frozen animation zeroes descriptor wind and turbulence, forces renderer deltaTime to zero,
    /// and skips controller updates on tracked features.
    /// </summary>
    private static bool FreezeAnimation => s_config?.VegetationFreezeAnimationUnderPressure.Value ?? true;

    /// <summary>
    /// When pressure falls below the active level, ApplyDescriptorQuality finds Active false and
    /// restores the descriptors.
    /// </summary>
    private static void OnPressureChanged(PerformancePressureLevel previous, PerformancePressureLevel current)
    {
        ResetSchedules();
        ApplyDescriptorQuality();
    }

    private static void ReapplySettings()
    {
        ResetSchedules();
        ApplyDescriptorQuality();
    }

    private static void ResetSchedules()
    {
        var now = Time.unscaledTime;
        foreach (var state in States.Values)
            InitializeSchedule(state, now);
    }

    /// <summary>
    /// Phase spreads first updates across one interval, so features registered together do not all
    /// update on the same frame. For example, phase 0.5 at 2 Hz hidden and 5 Hz visible puts the
    /// first updates 0.25 s and 0.1 s from now. The camera sample and accumulated time are cleared
    /// so old values are not carried across the change.
    /// </summary>
    private static void InitializeSchedule(VegetationState state, float now)
    {
        var phase = state.Phase;
        state.NextLateUpdateAt = now + phase / HiddenUpdateHz;
        state.NextRendererUpdateAt = now + phase / VisibleUpdateHz;
        state.AccumulatedDeltaTime = 0f;
        state.HasCameraSample = false;
        state.ForceNextUpdate = IsCurrentZone(state.Instance);
    }

    private static void ScheduleNextLateUpdate(VegetationState state, float now, bool currentZone)
    {
        var hz = currentZone ? HiddenUpdateHz : RemoteUpdateHz;
        state.NextLateUpdateAt = now + 1f / hz;
    }

    /// <summary>
    /// A missing camera or a missing earlier sample counts as not moved, so the first call after a
    /// reset waits for its schedule.
    /// </summary>
    private static bool HasCameraMoved(VegetationState state, Camera? camera)
    {
        if (camera == null)
            return false;

        var cameraTransform = camera.transform;
        if (cameraTransform == null || !state.HasCameraSample)
            return false;

        var positionMoved = (cameraTransform.position - state.LastCameraPosition).sqrMagnitude >=
                            CameraMoveThresholdSqr;
        var rotationMoved = Quaternion.Angle(cameraTransform.rotation, state.LastCameraRotation) >=
                            CameraAngleThreshold;
        return positionMoved || rotationMoved;
    }

    private static void CaptureCamera(VegetationState state, Camera? camera)
    {
        var transform = camera?.transform;
        if (transform == null)
            return;

        state.LastCameraPosition = transform.position;
        state.LastCameraRotation = transform.rotation;
        state.HasCameraSample = true;
    }

    /// <summary>
    /// An unknown zone, a missing feature, a missing owner zone or any exception all count as the
    /// current zone. That picks the faster hidden rate and forced updates rather than throttling
    /// harder.
    /// </summary>
    private static bool IsCurrentZone(InstancedRenderFeature? irf)
    {
        if (irf == null || s_currentZoneInstanceId == 0)
            return true;

        try
        {
            var zone = irf.OwnerZone;
            return zone == null || zone.GetInstanceID() == s_currentZoneInstanceId;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns zero when there is no local player agent or course-node zone, and IsCurrentZone
    /// reads zero as unknown.
    /// </summary>
    private static int GetCurrentZoneInstanceId()
    {
        try
        {
            return PlayerManager.TryGetLocalPlayerAgent(out var agent) && agent?.CourseNode?.m_zone != null
                ? agent.CourseNode.m_zone.GetInstanceID()
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the existing state for a descriptor that was already seen, so its originals are
    /// captured only the first time.
    /// </summary>
    private static DescriptorState? RegisterDescriptor(InstancedRenderFeatureDescriptor? descriptor)
    {
        if (descriptor == null)
            return null;

        try
        {
            var key = descriptor.GetInstanceID();
            if (!Descriptors.ContainsKey(key))
                Descriptors[key] = new DescriptorState(descriptor);

            return Descriptors[key];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies to every recorded descriptor, including those whose features were unregistered, then
    /// resets culling on each tracked renderer.
    /// </summary>
    private static void ApplyDescriptorQuality()
    {
        if (!Active)
        {
            RestoreDescriptors();
            return;
        }

        var distanceScale = DistanceScale;
        // Shadows are turned off only at Critical and only when that setting is on. A missing
        // config counts as on.
        var disableShadows = TrafficControlPerformance.IsCritical &&
                             (s_config?.VegetationDisableShadowsCritical.Value ?? true);
        var freeze = FreezeAnimation;
        foreach (var descriptor in Descriptors.Values)
            descriptor.Apply(distanceScale, disableShadows, freeze);

        foreach (var state in States.Values)
        {
            try
            {
                state.Instance?.Renderer?.ResetCulling(true);
            }
            catch
            {
            }
        }
    }

    private static void RestoreDescriptors()
    {
        foreach (var descriptor in Descriptors.Values)
            descriptor.Restore();
    }

    /// <summary>
    /// A NaN setting is mapped to the minimum, the slowest allowed rate, instead of being clamped.
    /// </summary>
    private static float ClampHz(float value, float minimum, float maximum)
    {
        return float.IsNaN(value) ? minimum : Mathf.Clamp(value, minimum, maximum);
    }

    private static void ResetCounters()
    {
        s_lateUpdateAllowed = 0;
        s_lateUpdateSkipped = 0;
        s_rendererUpdateAllowed = 0;
        s_rendererUpdateSkipped = 0;
    }

    /// <summary>
    /// Per-feature scheduling and camera-tracking state. Times are in Time.unscaledTime seconds.
    /// </summary>
    private sealed class VegetationState
    {
        internal VegetationState(InstancedRenderFeature instance, string descriptorName, int key)
        {
            Instance = instance;
            DescriptorName = descriptorName;
            // Derives a stable phase from the instance id. The product is taken as unsigned,
            // reduced modulo 1024 and scaled, giving a value from 0 to 1023/1024 in steps of
            // 1/1024.
            Phase = (uint)(key * unchecked((int)0x9E3779B1)) % 1024 / 1024f;
        }

        internal InstancedRenderFeature? Instance { get; set; }
        internal string DescriptorName { get; }
        internal float Phase { get; }
        internal float NextLateUpdateAt { get; set; }
        internal float NextRendererUpdateAt { get; set; }
        internal float AccumulatedDeltaTime { get; set; }
        internal Vector3 LastCameraPosition { get; set; }
        internal Quaternion LastCameraRotation { get; set; }
        internal bool HasCameraSample { get; set; }
        internal bool ForceNextUpdate { get; set; }
    }

    /// <summary>
    /// Records a descriptor's original values once, along with what was last written. Apply and
    /// Restore then overwrite only fields that still hold one of those values, so changes made
    /// elsewhere are left alone.
    /// </summary>
    private sealed class DescriptorState
    {
        private const float FloatTolerance = 0.001f;

        internal DescriptorState(InstancedRenderFeatureDescriptor descriptor)
        {
            Descriptor = descriptor;
            OriginalMaxDistance = descriptor.MaxDistance;
            OriginalCastShadows = descriptor.CastShadows;
            OriginalWindAmount = descriptor.WindAmount;
            OriginalTurbulenceAmount = descriptor.TurbulenceAmount;
            AppliedMaxDistance = OriginalMaxDistance;
            AppliedCastShadows = OriginalCastShadows;
            AppliedWindAmount = OriginalWindAmount;
            AppliedTurbulenceAmount = OriginalTurbulenceAmount;
        }

        internal InstancedRenderFeatureDescriptor Descriptor { get; }
        internal float OriginalMaxDistance { get; }
        internal bool OriginalCastShadows { get; }
        internal float OriginalWindAmount { get; }
        internal float OriginalTurbulenceAmount { get; }
        internal float AppliedMaxDistance { get; private set; }
        internal bool AppliedCastShadows { get; private set; }
        internal float AppliedWindAmount { get; private set; }
        internal float AppliedTurbulenceAmount { get; private set; }

        internal void Apply(float distanceScale, bool suppressShadows, bool freezeAnimation)
        {
            try
            {
                // Distances of 1 or less are not scaled. For example, 200 at scale 0.5 becomes
                // 100, while 0.8 stays 0.8.
                var targetMaxDistance = OriginalMaxDistance > 1f
                    ? OriginalMaxDistance * distanceScale
                    : OriginalMaxDistance;
                // The field is written only if nothing else changed it in between: its current
                // value must still match the original or the last applied value, within 0.001.
                if (ApproximatelyOwned(Descriptor.MaxDistance, OriginalMaxDistance, AppliedMaxDistance))
                {
                    Descriptor.MaxDistance = targetMaxDistance;
                    AppliedMaxDistance = targetMaxDistance;
                }

                // Shadows are only ever turned off. A descriptor that had no shadows originally
                // stays without them.
                var targetCastShadows = !suppressShadows && OriginalCastShadows;
                if (Descriptor.CastShadows == OriginalCastShadows ||
                    Descriptor.CastShadows == AppliedCastShadows)
                {
                    Descriptor.CastShadows = targetCastShadows;
                    AppliedCastShadows = targetCastShadows;
                }

                var targetWind = freezeAnimation ? 0f : OriginalWindAmount;
                if (ApproximatelyOwned(Descriptor.WindAmount, OriginalWindAmount, AppliedWindAmount))
                {
                    Descriptor.WindAmount = targetWind;
                    AppliedWindAmount = targetWind;
                }

                var targetTurbulence = freezeAnimation ? 0f : OriginalTurbulenceAmount;
                if (ApproximatelyOwned(Descriptor.TurbulenceAmount, OriginalTurbulenceAmount, AppliedTurbulenceAmount))
                {
                    Descriptor.TurbulenceAmount = targetTurbulence;
                    AppliedTurbulenceAmount = targetTurbulence;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts back the original values only where the current value still matches what was last
        /// applied. The applied values are then reset to the originals, so a later Apply treats
        /// every field as unchanged.
        /// </summary>
        internal void Restore()
        {
            try
            {
                if (Mathf.Abs(Descriptor.MaxDistance - AppliedMaxDistance) <= FloatTolerance)
                    Descriptor.MaxDistance = OriginalMaxDistance;
                if (Descriptor.CastShadows == AppliedCastShadows)
                    Descriptor.CastShadows = OriginalCastShadows;
                if (Mathf.Abs(Descriptor.WindAmount - AppliedWindAmount) <= FloatTolerance)
                    Descriptor.WindAmount = OriginalWindAmount;
                if (Mathf.Abs(Descriptor.TurbulenceAmount - AppliedTurbulenceAmount) <= FloatTolerance)
                    Descriptor.TurbulenceAmount = OriginalTurbulenceAmount;

                AppliedMaxDistance = OriginalMaxDistance;
                AppliedCastShadows = OriginalCastShadows;
                AppliedWindAmount = OriginalWindAmount;
                AppliedTurbulenceAmount = OriginalTurbulenceAmount;
            }
            catch
            {
            }
        }

        private static bool ApproximatelyOwned(float current, float original, float applied)
        {
            return Mathf.Abs(current - original) <= FloatTolerance ||
                   Mathf.Abs(current - applied) <= FloatTolerance;
        }
    }
}

/// <summary>
/// The values returned by ConsumeSnapshot.
/// </summary>
internal readonly struct VegetationOptimizationSnapshot
{
    internal VegetationOptimizationSnapshot(
        int registered,
        long lateUpdateAllowed,
        long lateUpdateSkipped,
        long rendererUpdateAllowed,
        long rendererUpdateSkipped)
    {
        Registered = registered;
        LateUpdateAllowed = lateUpdateAllowed;
        LateUpdateSkipped = lateUpdateSkipped;
        RendererUpdateAllowed = rendererUpdateAllowed;
        RendererUpdateSkipped = rendererUpdateSkipped;
    }

    internal int Registered { get; }
    internal long LateUpdateAllowed { get; }
    internal long LateUpdateSkipped { get; }
    internal long RendererUpdateAllowed { get; }
    internal long RendererUpdateSkipped { get; }
}
