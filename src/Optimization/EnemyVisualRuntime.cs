/*
 * Tracks live enemies and their ragdolls, and switches a pressure mode on and off in response to
 * performance-pressure events and config changes. The patch hooks call in on setup, mode change,
 * damage, death, despawn and ragdoll toggles. Each enemy's EnemyVisualState captures its renderers
 * once and is then reused for every later apply and restore. While pressure mode is on, every
 * tracked enemy gets its overrides, corpse decay is shortened, and ragdolls beyond the budget are
 * disabled oldest first. Configure must run first: until it sets the config, Enabled is false, so
 * no enemy is tracked and pressure mode never turns on.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PerformanceTrafficControl.Optimization;

/// <summary>
/// Per-enemy cache of renderers with their original shadow mode and skin quality, so pressure
/// overrides can be undone exactly. Entries are keyed in Enemies by instance id, not by this
/// object. Pressure mode turns off shadows and caps ragdolls, then puts the cached values back
/// once pressure eases, the level ends or the feature is disabled.
/// </summary>
internal static class EnemyVisualRuntime
{
    /// <summary>
    /// Holds one enemy's captured renderers. The two flags record whether overrides are currently
    /// in place, so a restore without an earlier apply does nothing, and a repeated apply does not
    /// overwrite the original values.
    /// </summary>
    private sealed class EnemyVisualState
    {
        private readonly RendererEntry[] _renderers;
        private readonly SkinnedRendererEntry[] _skinnedRenderers;
        private bool _shadowsSuppressed;
        private bool _modelQualityApplied;

        private EnemyVisualState(EnemyAgent enemy, RendererEntry[] renderers, SkinnedRendererEntry[] skinnedRenderers)
        {
            Enemy = enemy;
            _renderers = renderers;
            _skinnedRenderers = skinnedRenderers;
            // Active starts false here; SetActiveState flips it later, so the enemy is counted in
            // s_activeEnemyCount only through that method.
            Alive = IsEnemyAlive(enemy);
        }

        internal EnemyAgent Enemy { get; set; }

        internal bool Alive { get; set; }

        internal bool Active { get; set; }

        /// <summary>
        /// The true argument includes renderers on inactive children. A SkinnedMeshRenderer is also
        /// a Renderer, so it appears in both arrays: once for its shadow mode and once for its skin
        /// quality. If capture throws, the state gets empty arrays. The enemy is still tracked for
        /// active counts, but apply and restore then change nothing.
        /// </summary>
        internal static EnemyVisualState Capture(EnemyAgent enemy)
        {
            try
            {
                Il2CppArrayBase<Renderer> renderers = enemy.GetComponentsInChildren<Renderer>(true);
                RendererEntry[] capturedRenderers = new RendererEntry[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    capturedRenderers[i] = new RendererEntry(renderers[i]);
                }

                Il2CppArrayBase<SkinnedMeshRenderer> skinnedRenderers = enemy.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                SkinnedRendererEntry[] capturedSkinnedRenderers = new SkinnedRendererEntry[skinnedRenderers.Length];
                for (int i = 0; i < skinnedRenderers.Length; i++)
                {
                    capturedSkinnedRenderers[i] = new SkinnedRendererEntry(skinnedRenderers[i]);
                }

                return new EnemyVisualState(enemy, capturedRenderers, capturedSkinnedRenderers);
            }
            catch (Exception ex)
            {
                TrafficControlLog.InfoRateLimited(
                    "EnemyVisuals:Capture",
                    "[EnemyVisuals] Failed to cache enemy renderers: " + ex.Message,
                    2f);
                return new EnemyVisualState(enemy, Array.Empty<RendererEntry>(), Array.Empty<SkinnedRendererEntry>());
            }
        }

        /// <summary>
        /// Shadows are always suppressed when allowed. Skin quality is either set to the configured
        /// level, or restored when the setting is a value other than 1, 2 or 4, so switching the
        /// setting back to off undoes an earlier override.
        /// </summary>
        internal void ApplyPressureOverrides()
        {
            SuppressShadows();

            if (TryGetConfiguredModelSkinQuality(out SkinQuality quality))
            {
                ApplyModelSkinQuality(quality);
            }
            else
            {
                RestoreModelSkinQuality();
            }
        }

        internal void SuppressShadows()
        {
            // When suppression is disallowed or the enemy is shadow-like, this returns before
            // setting _shadowsSuppressed, which keeps RestoreShadows a no-op for that enemy.
            if (!s_shadowSuppressionAllowed)
            {
                return;
            }

            if (IsShadowLikeEnemy(Enemy))
            {
                return;
            }

            for (int i = 0; i < _renderers.Length; i++)
            {
                RendererEntry entry = _renderers[i];
                Renderer renderer = entry.Renderer;
                // Renderers already Off are skipped; on the first pass they record Off, so restore
                // leaves them off even when the game turned them off after capture.
                if (renderer == null || renderer.shadowCastingMode == ShadowCastingMode.Off)
                {
                    if (renderer != null && !_shadowsSuppressed)
                    {
                        entry.ShadowMode = ShadowCastingMode.Off;
                    }

                    continue;
                }

                // Only the first pass records the original mode. On a later pass, a renderer that
                // the game turned back on after suppression is forced off again, but its entry
                // keeps the value from the first pass.
                if (!_shadowsSuppressed)
                {
                    entry.ShadowMode = renderer.shadowCastingMode;
                }

                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            _shadowsSuppressed = true;
        }

        /// <summary>
        /// Only renderers whose current mode differs from the recorded one are written.
        /// </summary>
        internal void RestoreShadows()
        {
            if (!_shadowsSuppressed)
            {
                return;
            }

            for (int i = 0; i < _renderers.Length; i++)
            {
                RendererEntry entry = _renderers[i];
                if (entry.Renderer != null && entry.Renderer.shadowCastingMode != entry.ShadowMode)
                {
                    entry.Renderer.shadowCastingMode = entry.ShadowMode;
                }
            }

            _shadowsSuppressed = false;
        }

        private void ApplyModelSkinQuality(SkinQuality quality)
        {
            // _modelQualityApplied becomes true only if at least one renderer was changed.
            // Example: a renderer captured at Bone4 with setting 2 becomes Bone2, and Bone2 is
            // recorded as applied. A later switch to setting 1 still matches the applied value, so
            // it becomes Bone1.
            for (int i = 0; i < _skinnedRenderers.Length; i++)
            {
                SkinnedRendererEntry entry = _skinnedRenderers[i];
                SkinnedMeshRenderer renderer = entry.Renderer;
                if (renderer == null)
                {
                    continue;
                }

                // Preserve future content/rendering choices. Only manage renderers still using
                // their captured quality or our previously applied fallback.
                if (renderer.quality != entry.OriginalQuality && renderer.quality != entry.AppliedQuality)
                {
                    continue;
                }

                renderer.quality = quality;
                entry.AppliedQuality = quality;
                _modelQualityApplied = true;
            }
        }

        /// <summary>
        /// Writes the original back only where the renderer still shows our applied value. Every
        /// entry's AppliedQuality is then reset to the original, so the next apply sees the
        /// renderer as unmodified.
        /// </summary>
        private void RestoreModelSkinQuality()
        {
            if (!_modelQualityApplied)
            {
                return;
            }

            for (int i = 0; i < _skinnedRenderers.Length; i++)
            {
                SkinnedRendererEntry entry = _skinnedRenderers[i];
                if (entry.Renderer != null && entry.Renderer.quality == entry.AppliedQuality)
                {
                    entry.Renderer.quality = entry.OriginalQuality;
                }

                entry.AppliedQuality = entry.OriginalQuality;
            }

            _modelQualityApplied = false;
        }

        internal void RestorePressureOverrides()
        {
            RestoreShadows();
            RestoreModelSkinQuality();
        }
    }

    /// <summary>
    /// The stored list node lets a ragdoll be unlinked from RagdollOrder directly, with no search
    /// of the list.
    /// </summary>
    private sealed class RagdollState
    {
        internal RagdollState(ES_Dead deadState, LinkedListNode<ulong> node)
        {
            DeadState = deadState;
            Node = node;
        }

        internal ES_Dead DeadState { get; }

        internal LinkedListNode<ulong> Node { get; }
    }

    private sealed class RendererEntry
    {
        /// <summary>
        /// A null renderer records Off. Restore skips null renderers anyway, so that value is never
        /// written.
        /// </summary>
        internal RendererEntry(Renderer renderer)
        {
            Renderer = renderer;
            ShadowMode = renderer != null ? renderer.shadowCastingMode : ShadowCastingMode.Off;
        }

        internal Renderer Renderer { get; }

        internal ShadowCastingMode ShadowMode { get; set; }
    }

    private sealed class SkinnedRendererEntry
    {
        internal SkinnedRendererEntry(SkinnedMeshRenderer renderer)
        {
            Renderer = renderer;
            OriginalQuality = renderer != null ? renderer.quality : SkinQuality.Auto;
            // Starting AppliedQuality equal to the original lets the first apply accept a renderer
            // that still has its captured quality.
            AppliedQuality = OriginalQuality;
        }

        internal SkinnedMeshRenderer Renderer { get; }

        internal SkinQuality OriginalQuality { get; }

        internal SkinQuality AppliedQuality { get; set; }
    }

    /// <summary>
    /// Keys come from GetEnemyKey; 0 is reserved for "no key" and never stored.
    /// </summary>
    private static readonly Dictionary<ulong, EnemyVisualState> Enemies = new Dictionary<ulong, EnemyVisualState>();
    /// <summary>
    /// Ragdolls and RagdollOrder hold the same keys. The list is ordered from oldest to most
    /// recently enabled ragdoll, and TrimRagdolls removes from its front.
    /// </summary>
    private static readonly Dictionary<ulong, RagdollState> Ragdolls = new Dictionary<ulong, RagdollState>();
    private static readonly LinkedList<ulong> RagdollOrder = new LinkedList<ulong>();
    private static TrafficControlConfig s_config;
    private static bool s_levelActive;
    private static bool s_pressureActive;
    private static bool s_shadowSuppressionAllowed = true;
    /// <summary>
    /// Kept non-negative by clamping at each decrement.
    /// </summary>
    private static int s_activeEnemyCount;

    private static readonly int[] ShadowEnemyDataIds = new[] { 21, 35, 40 };

    internal static bool Enabled => s_config?.EnemyVisualOptimizationEnabled.Value ?? false;

    internal static int ActiveEnemyCount => s_activeEnemyCount;

    internal static int RagdollCount => Ragdolls.Count;

    /// <summary>
    /// A missing config gives 12; a negative setting becomes 0, which under pressure disables every
    /// tracked ragdoll.
    /// </summary>
    private static int MaximumRagdolls => Math.Max(0, s_config?.MaximumRagdollsUnderPressure.Value ?? 12);

    /// <summary>
    /// Each of these subscriptions adds a handler, so this is meant to run once.
    /// </summary>
    internal static void Configure(TrafficControlConfig config)
    {
        s_config = config;

        // AMD has exhibited missing/stale directional-shadow artifacts in this game. The rest of
        // the enemy optimization remains available; only shadow suppression is disabled there.
        s_shadowSuppressionAllowed = DetectShadowSuppressionSupport();
        if (!s_shadowSuppressionAllowed)
        {
            TrafficControlLog.Warning("[EnemyVisuals] AMD GPU detected; enemy shadow suppression is disabled to avoid stale shadow-map artifacts.");
        }

        TrafficControlPerformance.PressureChanged += OnPressureChanged;
        config.EnemyVisualOptimizationEnabled.SettingChanged += (_, _) => OnEnabledSettingChanged();
        config.MaximumRagdollsUnderPressure.SettingChanged += (_, _) => ReapplyPressureSettings();
        config.CorpseDecaySecondsUnderPressure.SettingChanged += (_, _) => ReapplyPressureSettings();
        config.EnemyModelSkinQualityUnderPressure.SettingChanged += (_, _) => ReapplyPressureSettings();
    }

    internal static void OnLevelEntered()
    {
        s_levelActive = true;
        UpdatePressureMode();
    }

    /// <summary>
    /// Restores run before the dictionaries are cleared; clearing first would drop the cached
    /// originals and leave renderers suppressed.
    /// </summary>
    internal static void OnLevelExited()
    {
        s_levelActive = false;
        s_pressureActive = false;
        RestoreAllVisuals();
        Enemies.Clear();
        Ragdolls.Clear();
        RagdollOrder.Clear();
        s_activeEnemyCount = 0;
    }

    /// <summary>
    /// Reached from both Setup and ModeChange, so it runs many times per enemy. Renderers are
    /// captured only on the first call for a key, and later calls refresh the agent reference and
    /// the active flag.
    /// </summary>
    internal static void RegisterEnemy(EnemyAgent enemy)
    {
        if (!Enabled || enemy == null)
        {
            return;
        }

        ulong key = GetEnemyKey(enemy);
        if (key == 0)
        {
            return;
        }

        if (!Enemies.TryGetValue(key, out EnemyVisualState state))
        {
            state = EnemyVisualState.Capture(enemy);
            Enemies[key] = state;
        }
        else
        {
            state.Enemy = enemy;
        }

        SetActiveState(state, IsActiveEnemy(enemy));
        // Enemies spawned during pressure get the overrides at once instead of waiting for the
        // next pressure transition.
        if (s_pressureActive)
        {
            state.ApplyPressureOverrides();
        }
    }

    /// <summary>
    /// A null AI passes null on, and RegisterEnemy returns at once.
    /// </summary>
    internal static void OnModeChanged(EnemyAI ai)
    {
        RegisterEnemy(ai?.m_enemyAgent);
    }

    /// <summary>
    /// Damage marks a living enemy active even when its AI mode would count as inactive.
    /// SetActiveState still clears the flag if the enemy turns out to be dead.
    /// </summary>
    internal static void OnEnemyDamaged(EnemyAgent enemy)
    {
        if (!Enabled || enemy == null || !IsEnemyAlive(enemy))
        {
            return;
        }

        EnemyVisualState state = GetOrRegister(enemy);
        if (state != null)
        {
            SetActiveState(state, true);
        }
    }

    /// <summary>
    /// Passing false to SetActiveState decrements the active count if the enemy was counted. Dead
    /// bodies still get overrides during pressure, so corpses lose their shadows too.
    /// </summary>
    internal static void OnEnemyDead(EnemyAgent enemy)
    {
        if (enemy == null)
        {
            return;
        }

        EnemyVisualState state = GetOrRegister(enemy);
        if (state == null)
        {
            return;
        }

        state.Alive = false;
        SetActiveState(state, false);
        if (s_pressureActive)
        {
            state.ApplyPressureOverrides();
        }
    }

    internal static void OnEnemyDespawned(EnemyAgent enemy)
    {
        ulong key = GetEnemyKey(enemy);
        if (key == 0)
        {
            return;
        }

        // Decrements the count directly instead of through SetActiveState, because the entry is
        // removed right after.
        if (Enemies.TryGetValue(key, out EnemyVisualState state))
        {
            if (state.Active)
            {
                s_activeEnemyCount = Math.Max(0, s_activeEnemyCount - 1);
            }

            state.RestorePressureOverrides();
            Enemies.Remove(key);
        }

        // Runs even when no visual state exists, since a ragdoll can be tracked for an enemy that
        // was never captured.
        RemoveRagdoll(key);
    }

    /// <summary>
    /// Examples: a setting of 0.5 becomes 1 second, 45 becomes 30, and NaN becomes 1. Outside
    /// pressure mode the game's duration is left unchanged.
    /// </summary>
    internal static void AdjustDecayDuration(ES_Dead deadState, ref float duration)
    {
        if (!s_pressureActive)
        {
            return;
        }

        // Do not shorten Shadow/Blackthorn corpse decay.
        EnemyAgent enemy = TryGetDeadEnemy(deadState);
        if (IsShadowLikeEnemy(enemy))
        {
            return;
        }

        float seconds = s_config?.CorpseDecaySecondsUnderPressure.Value ?? 1f;
        duration = float.IsNaN(seconds) ? 1f : Mathf.Clamp(seconds, 1f, 30f);
    }

    internal static void OnDeadStateEntered(ES_Dead deadState)
    {
        if (!s_pressureActive)
        {
            return;
        }

        EnemyAgent enemy = TryGetDeadEnemy(deadState);
        if (IsShadowLikeEnemy(enemy))
        {
            return;
        }

        // May capture an enemy seen here for the first time; GetOrRegister already applies
        // overrides then, and the second apply is harmless because the recorded originals are
        // kept.
        EnemyVisualState state = GetOrRegister(enemy);
        state?.ApplyPressureOverrides();
    }

    internal static void OnRagdollStateChanged(ES_Dead deadState, bool enabled)
    {
        if (!Enabled || deadState == null)
        {
            return;
        }

        EnemyAgent enemy = TryGetDeadEnemy(deadState);
        ulong key = GetEnemyKey(enemy);
        if (key == 0)
        {
            return;
        }

        if (IsShadowLikeEnemy(enemy))
        {
            // Shadow-like enemies do not participate in ragdoll trimming.
            RemoveRagdoll(key);
            return;
        }

        // A disable, including the one TrimRagdolls issues itself, just forgets the entry.
        // TrimRagdolls has already removed the key by then, so this finds nothing.
        if (!enabled)
        {
            RemoveRagdoll(key);
            return;
        }

        // Removing first moves a re-enabled ragdoll to the newest end of the order.
        RemoveRagdoll(key);
        LinkedListNode<ulong> node = RagdollOrder.AddLast(key);
        Ragdolls[key] = new RagdollState(deadState, node);

        if (s_pressureActive)
        {
            TrimRagdolls(MaximumRagdolls, true);
        }
        else
        {
            // Outside pressure, old entries are only forgotten, never disabled, once the count
            // exceeds the larger cap. Examples: a budget of 12 gives max(64, 48) = 64, and a
            // budget of 20 gives 80.
            TrimRagdolls(Math.Max(64, MaximumRagdolls * 4), false);
        }
    }

    private static void OnPressureChanged(PerformancePressureLevel previous, PerformancePressureLevel current)
    {
        UpdatePressureMode();
    }

    /// <summary>
    /// Re-enabling does not re-capture enemies already in the level. They reappear as the hooks
    /// fire for them again.
    /// </summary>
    private static void OnEnabledSettingChanged()
    {
        if (!Enabled)
        {
            s_pressureActive = false;
            RestoreAllVisuals();
            Enemies.Clear();
            Ragdolls.Clear();
            RagdollOrder.Clear();
            s_activeEnemyCount = 0;
        }
        else
        {
            UpdatePressureMode();
        }
    }

    /// <summary>
    /// Applying again picks up a new skin-quality setting or restores quality when it was turned
    /// off, and trimming enforces a lowered budget. The decay setting is read fresh on each death,
    /// so nothing is done for it here.
    /// </summary>
    private static void ReapplyPressureSettings()
    {
        if (!s_pressureActive)
        {
            return;
        }

        foreach (EnemyVisualState state in Enemies.Values)
        {
            state.ApplyPressureOverrides();
        }

        TrimRagdolls(MaximumRagdolls, true);
    }

    /// <summary>
    /// Acts only on a transition. Repeated pressure events at the same level do not reapply or log
    /// again.
    /// </summary>
    private static void UpdatePressureMode()
    {
        bool shouldEnable = Enabled && s_levelActive && TrafficControlPerformance.IsHighOrWorse;
        if (s_pressureActive == shouldEnable)
        {
            return;
        }

        s_pressureActive = shouldEnable;
        if (s_pressureActive)
        {
            foreach (EnemyVisualState state in Enemies.Values)
            {
                state.ApplyPressureOverrides();
            }

            TrimRagdolls(MaximumRagdolls, true);
            TrafficControlLog.Info(
                $"[EnemyVisuals] Pressure mode enabled. Level={TrafficControlPerformance.Level} " +
                $"FPS={TrafficControlPerformance.SmoothedFps:0.0}/{TrafficControlPerformance.LearnedBaselineFps:0.0} " +
                $"ActiveEnemies={s_activeEnemyCount} Ragdolls={Ragdolls.Count}/{MaximumRagdolls}.");
        }
        else
        {
            RestoreAllVisuals();
            TrafficControlLog.Info("[EnemyVisuals] Pressure mode disabled; cached shadow modes restored.");
        }
    }

    /// <summary>
    /// Unlike RegisterEnemy, this leaves the active flag unchanged, and returns null when disabled,
    /// given null, or when no key can be made.
    /// </summary>
    private static EnemyVisualState GetOrRegister(EnemyAgent enemy)
    {
        if (!Enabled || enemy == null)
        {
            return null;
        }

        ulong key = GetEnemyKey(enemy);
        if (key == 0)
        {
            return null;
        }

        if (Enemies.TryGetValue(key, out EnemyVisualState state))
        {
            state.Enemy = enemy;
            return state;
        }

        state = EnemyVisualState.Capture(enemy);
        Enemies[key] = state;
        if (s_pressureActive)
        {
            state.ApplyPressureOverrides();
        }

        return state;
    }

    /// <summary>
    /// The count changes only when the flag actually flips, so repeated calls with the same value
    /// never count an enemy twice.
    /// </summary>
    private static void SetActiveState(EnemyVisualState state, bool active)
    {
        state.Alive = IsEnemyAlive(state.Enemy);
        active &= state.Alive;

        if (state.Active == active)
        {
            return;
        }

        state.Active = active;
        s_activeEnemyCount += active ? 1 : -1;
        if (s_activeEnemyCount < 0)
        {
            s_activeEnemyCount = 0;
        }
    }

    /// <summary>
    /// Hibernate and Off count as inactive; any other mode counts as active. A failure to read the
    /// mode counts as inactive.
    /// </summary>
    private static bool IsActiveEnemy(EnemyAgent enemy)
    {
        if (!IsEnemyAlive(enemy) || enemy.AI == null)
        {
            return false;
        }

        try
        {
            AgentMode mode = enemy.AI.Mode;
            return mode != AgentMode.Hibernate && mode != AgentMode.Off;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both the Alive flag and positive health are required. If reading the damage component
    /// throws, the Alive flag alone decides.
    /// </summary>
    private static bool IsEnemyAlive(EnemyAgent enemy)
    {
        if (enemy == null || !enemy.Alive)
        {
            return false;
        }

        try
        {
            return enemy.Damage != null && enemy.Damage.Health > 0f;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The instance id is cast to uint before widening. For example, an id of -5 becomes 4294967291
    /// rather than a sign-extended ulong. A failure returns 0, which every caller treats as "skip".
    /// </summary>
    private static ulong GetEnemyKey(EnemyAgent enemy)
    {
        if (enemy == null)
        {
            return 0;
        }

        try
        {
            return (uint)enemy.GetInstanceID();
        }
        catch
        {
            return 0;
        }
    }

    private static EnemyAgent TryGetDeadEnemy(ES_Dead deadState)
    {
        try
        {
            // The enemy is reached through the dead state's body controller owner. Any null link
            // or exception gives null, and callers treat null as "not shadow-like" and "no key".
            return deadState?.m_bodyController?.m_owner;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes from the oldest end until the count is within the maximum. Keys in the list that are
    /// no longer in the dictionary are dropped without counting. Each entry is removed before
    /// SetRagdollEnabled(false) is called, because that call triggers the patched ragdoll postfix
    /// again.
    /// </summary>
    private static void TrimRagdolls(int maximum, bool disableRagdoll)
    {
        while (Ragdolls.Count > maximum && RagdollOrder.First != null)
        {
            ulong key = RagdollOrder.First.Value;
            if (!Ragdolls.TryGetValue(key, out RagdollState state))
            {
                RagdollOrder.RemoveFirst();
                continue;
            }

            Ragdolls.Remove(key);
            RagdollOrder.Remove(state.Node);

            if (!disableRagdoll)
            {
                continue;
            }

            try
            {
                state.DeadState?.SetRagdollEnabled(false);
            }
            catch (Exception ex)
            {
                TrafficControlLog.InfoRateLimited(
                    "EnemyVisuals:RagdollDisable",
                    "[EnemyVisuals] Failed to disable an expired ragdoll: " + ex.Message,
                    2f);
            }
        }
    }

    private static void RemoveRagdoll(ulong key)
    {
        if (!Ragdolls.TryGetValue(key, out RagdollState state))
        {
            return;
        }

        Ragdolls.Remove(key);
        RagdollOrder.Remove(state.Node);
    }

    private static void RestoreAllVisuals()
    {
        foreach (EnemyVisualState state in Enemies.Values)
        {
            state.RestorePressureOverrides();
        }
    }

    /// <summary>
    /// Setting values 1, 2 and 4 map to the matching bone counts. Any other value, including 0 and
    /// 3, returns false, which callers treat as "no skin-quality override".
    /// </summary>
    private static bool TryGetConfiguredModelSkinQuality(out SkinQuality quality)
    {
        quality = SkinQuality.Auto;
        int mode = s_config?.EnemyModelSkinQualityUnderPressure.Value ?? 0;

        switch (mode)
        {
            case 1:
                quality = SkinQuality.Bone1;
                return true;
            case 2:
                quality = SkinQuality.Bone2;
                return true;
            case 4:
                quality = SkinQuality.Bone4;
                return true;
            default:
                return false;
        }
    }

    private static bool IsShadowLikeEnemy(EnemyAgent enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        try
        {
            // A data id outside the list also falls through to the name check below, not only a
            // failed read.
            uint dataId = enemy.EnemyDataID;
            for (int i = 0; i < ShadowEnemyDataIds.Length; i++)
            {
                if (dataId == ShadowEnemyDataIds[i])
                {
                    return true;
                }
            }
        }
        catch
        {
            // Fall back to a conservative name check below.
        }

        try
        {
            // Matches are case-insensitive substrings of the GameObject name.
            return enemy.name.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0
                || enemy.name.IndexOf("blackthorn", StringComparison.OrdinalIgnoreCase) >= 0
                || enemy.name.IndexOf("black_thorn", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false, disallowing suppression, when any listed string appears in the vendor or
    /// device name, or when reading them throws.
    /// </summary>
    private static bool DetectShadowSuppressionSupport()
    {
        try
        {
            string vendor = SystemInfo.graphicsDeviceVendor ?? string.Empty;
            string name = SystemInfo.graphicsDeviceName ?? string.Empty;
            return vendor.IndexOf("amd", StringComparison.OrdinalIgnoreCase) < 0
                && !ContainsWord(vendor, "ati")
                && name.IndexOf("amd", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("radeon", StringComparison.OrdinalIgnoreCase) < 0
                && !ContainsWord(name, "ati");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Splits on spaces and common punctuation and compares whole tokens without regard to case. A
    /// vendor string containing "Corporation" has the letters "ati" inside a word, but no token
    /// equals "ati", so it does not match.
    /// </summary>
    private static bool ContainsWord(string text, string word)
    {
        string[] parts = text.Split(new[] { ' ', '(', ')', ',', '.', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            if (string.Equals(parts[i], word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
