using EnemyAgent = global::Enemies.EnemyAgent;
using EnemyAI = global::Enemies.EnemyAI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using PerformanceTrafficControl.Api;
using PerformanceTrafficControl.Core;

namespace PerformanceTrafficControl.Optimization;

/// <summary>
/// Tracks enemy renderers and ragdolls so pressure mode can turn off shadows and cap ragdolls, then
/// put cached shadow modes back once pressure eases, the level ends or the feature is disabled.
/// </summary>
internal static class EnemyVisualRuntime
{
    private static readonly Dictionary<ulong, EnemyVisualState> Enemies = new();
    private static readonly Dictionary<ulong, RagdollState> Ragdolls = new();
    /// <summary>
    /// Oldest ragdoll first; trimming removes from the front, so keys must be re-appended when a
    /// ragdoll is re-enabled.
    /// </summary>
    private static readonly LinkedList<ulong> RagdollOrder = new();
    private static readonly int[] ShadowEnemyDataIds = { 21, 35, 40 };
    private static TrafficControlConfig? s_config;
    private static bool s_levelActive; private static bool s_pressureActive; private static bool s_shadowSuppressionAllowed = true; private static int s_activeEnemyCount;

    internal static bool Enabled => s_config?.EnemyVisualOptimizationEnabled.Value == true;
    internal static int ActiveEnemyCount => s_activeEnemyCount; internal static int RagdollCount => Ragdolls.Count;

    internal static void Configure(TrafficControlConfig config)
    {
        s_config = config;
        // Evaluated once per Configure; a false result makes SuppressShadows a no-op for every
        // enemy.
        s_shadowSuppressionAllowed = DetectShadowSuppressionSupport();
        if (!s_shadowSuppressionAllowed) TrafficControlLog.Warning("[EnemyVisuals] AMD GPU detected; enemy shadow suppression is disabled to avoid stale shadow-map artifacts.");
        TrafficControlPerformance.PressureChanged += OnPressureChanged;
        config.EnemyVisualOptimizationEnabled.SettingChanged += (_, _) => OnEnabledSettingChanged();
        config.MaximumRagdollsUnderPressure.SettingChanged += (_, _) => ReapplyPressureSettings();
        config.CorpseDecaySecondsUnderPressure.SettingChanged += (_, _) => ReapplyPressureSettings();
    }

    internal static void OnLevelEntered() { s_levelActive = true; UpdatePressureMode(); }
    internal static void OnLevelExited()
    {
        // Shadows are restored before the cache is cleared, since the cleared entries hold the
        // only copy of the original shadow modes.
        s_levelActive = false; s_pressureActive = false; RestoreAllShadows(); Enemies.Clear(); Ragdolls.Clear(); RagdollOrder.Clear(); s_activeEnemyCount = 0;
    }

    internal static void RegisterEnemy(EnemyAgent? enemy)
    {
        if (!Enabled || enemy == null) return;
        // Zero is reserved for "no key", so a failed or null lookup is never tracked.
        ulong key = GetEnemyKey(enemy); if (key == 0) return;
        if (!Enemies.TryGetValue(key, out var state))
        {
            state = EnemyVisualState.Capture(enemy);
            Enemies[key] = state;
        }
        else state.Enemy = enemy;
        SetActiveState(state, IsActiveEnemy(enemy));
        // Enemies spawned during pressure are suppressed at once instead of waiting for the next
        // pressure transition.
        if (s_pressureActive) state.SuppressShadows();
    }

    internal static void OnModeChanged(EnemyAI? ai) => RegisterEnemy(ai?.m_enemyAgent);
    internal static void OnEnemyDamaged(EnemyAgent? enemy) { if (Enabled && enemy != null && IsEnemyAlive(enemy) && GetOrRegister(enemy) is { } state) SetActiveState(state, true); }
    internal static void OnEnemyDead(EnemyAgent? enemy)
    {
        if (enemy == null) return;
        var state = GetOrRegister(enemy); if (state == null) return;
        state.Alive = false; SetActiveState(state, false);
        if (s_pressureActive) state.SuppressShadows();
    }

    internal static void OnEnemyDespawned(EnemyAgent? enemy)
    {
        ulong key = GetEnemyKey(enemy); if (key == 0) return;
        // The active count is clamped at zero so a despawn after an unbalanced update cannot drive
        // it negative.
        if (Enemies.TryGetValue(key, out var state)) { if (state.Active) s_activeEnemyCount = Math.Max(0, s_activeEnemyCount - 1); state.RestoreShadows(); Enemies.Remove(key); }
        RemoveRagdoll(key);
    }

    internal static void AdjustDecayDuration(ES_Dead? deadState, ref float duration)
    {
        if (!s_pressureActive) return;
        if (IsShadowLikeEnemy(TryGetDeadEnemy(deadState))) return;
        var configured = s_config?.CorpseDecaySecondsUnderPressure.Value ?? 1f;
        // Unset config falls back to 1 second; NaN also becomes 1, and other values are clamped to
        // 1..30, e.g. 0.2 becomes 1 and 45 becomes 30.
        duration = float.IsNaN(configured) ? 1f : Mathf.Clamp(configured, 1f, 30f);
    }

    internal static void OnDeadStateEntered(ES_Dead? deadState)
    {
        if (!s_pressureActive) return;
        var enemy = TryGetDeadEnemy(deadState);
        if (IsShadowLikeEnemy(enemy)) return;
        if (GetOrRegister(enemy) is { } state) state.SuppressShadows();
    }

    internal static void OnRagdollStateChanged(ES_Dead? deadState, bool enabled)
    {
        if (!Enabled || deadState == null) return;
        var enemy = TryGetDeadEnemy(deadState); ulong key = GetEnemyKey(enemy); if (key == 0) return;
        // Shadow-like enemies never count toward the ragdoll budget, so any earlier entry for them
        // is dropped.
        if (IsShadowLikeEnemy(enemy)) { RemoveRagdoll(key); return; }
        if (!enabled) { RemoveRagdoll(key); return; }
        // Removing first moves a re-enabled ragdoll to the back of the order instead of keeping
        // its old position.
        RemoveRagdoll(key);
        var node = RagdollOrder.AddLast(key);
        Ragdolls[key] = new RagdollState(deadState, node);
        if (s_pressureActive) TrimRagdolls(MaximumRagdolls, true);
        else TrimRagdolls(Math.Max(64, MaximumRagdolls * 4), false);
    }

    /// <summary>
    /// Negative config values become 0, which under pressure disables every tracked ragdoll.
    /// </summary>
    private static int MaximumRagdolls => Math.Max(0, s_config?.MaximumRagdollsUnderPressure.Value ?? 12);
    private static void OnPressureChanged(PerformancePressureLevel previous, PerformancePressureLevel current) => UpdatePressureMode();
    private static void OnEnabledSettingChanged()
    {
        if (!Enabled) { s_pressureActive = false; RestoreAllShadows(); Enemies.Clear(); Ragdolls.Clear(); RagdollOrder.Clear(); s_activeEnemyCount = 0; }
        else UpdatePressureMode();
    }
    private static void ReapplyPressureSettings() { if (s_pressureActive) TrimRagdolls(MaximumRagdolls, true); }

    private static void UpdatePressureMode()
    {
        bool shouldSuppress = Enabled && s_levelActive && TrafficControlPerformance.IsHighOrWorse;
        // Acts only on transitions, so repeated pressure events do not re-walk every enemy.
        if (shouldSuppress == s_pressureActive) return;
        s_pressureActive = shouldSuppress;
        if (shouldSuppress)
        {
            foreach (var state in Enemies.Values) state.SuppressShadows();
            TrimRagdolls(MaximumRagdolls, true);
            TrafficControlLog.Info($"[EnemyVisuals] Pressure mode enabled. Level={TrafficControlPerformance.Level} " +
                $"FPS={TrafficControlPerformance.SmoothedFps:0.0}/{TrafficControlPerformance.LearnedBaselineFps:0.0} " +
                $"ActiveEnemies={s_activeEnemyCount} Ragdolls={Ragdolls.Count}/{MaximumRagdolls}.");
        }
        else { RestoreAllShadows(); TrafficControlLog.Info("[EnemyVisuals] Pressure mode disabled; cached shadow modes restored."); }
    }

    private static EnemyVisualState? GetOrRegister(EnemyAgent? enemy)
    {
        if (!Enabled || enemy == null) return null; ulong key = GetEnemyKey(enemy); if (key == 0) return null;
        if (Enemies.TryGetValue(key, out var state)) { state.Enemy = enemy; return state; }
        state = EnemyVisualState.Capture(enemy); Enemies[key] = state; return state;
    }

    private static void SetActiveState(EnemyVisualState state, bool active)
    {
        // Alive is refreshed on every change, so a dead enemy can never be counted as active.
        state.Alive = IsEnemyAlive(state.Enemy); active &= state.Alive;
        if (state.Active == active) return;
        state.Active = active; s_activeEnemyCount += active ? 1 : -1; if (s_activeEnemyCount < 0) s_activeEnemyCount = 0;
    }

    private static bool IsActiveEnemy(EnemyAgent enemy)
    {
        if (!IsEnemyAlive(enemy) || enemy.AI == null) return false;
        try { var mode = enemy.AI.Mode; return mode != Agents.AgentMode.Hibernate && mode != Agents.AgentMode.Off; }
        catch { return false; }
    }
    private static bool IsEnemyAlive(EnemyAgent? enemy)
    {
        if (enemy == null || !enemy.Alive) return false;
        // If reading health throws, the enemy is treated as alive and only the Alive flag decides.
        try { return enemy.Damage != null && enemy.Damage.Health > 0f; } catch { return true; }
    }
    /// <summary>
    /// The instance ID is cast to uint so negative IDs do not sign-extend into the ulong key; 0
    /// means no key.
    /// </summary>
    private static ulong GetEnemyKey(EnemyAgent? enemy) { if (enemy == null) return 0; try { return (uint)enemy.GetInstanceID(); } catch { return 0; } }
    private static EnemyAgent? TryGetDeadEnemy(ES_Dead? deadState) { try { return deadState?.m_bodyController?.m_owner; } catch { return null; } }

    private static void TrimRagdolls(int maximum, bool disableRagdoll)
    {
        while (Ragdolls.Count > maximum && RagdollOrder.First != null)
        {
            ulong key = RagdollOrder.First.Value;
            // Skips order entries that no longer have a state so the loop cannot stall on them.
            if (!Ragdolls.TryGetValue(key, out var state)) { RagdollOrder.RemoveFirst(); continue; }
            Ragdolls.Remove(key); RagdollOrder.Remove(state.Node);
            if (disableRagdoll)
            {
                try { state.DeadState?.SetRagdollEnabled(false); }
                catch (Exception error) { TrafficControlLog.InfoRateLimited("EnemyVisuals:RagdollDisable", "[EnemyVisuals] Failed to disable an expired ragdoll: " + error.Message, 2f); }
            }
        }
    }
    private static void RemoveRagdoll(ulong key)
    {
        if (!Ragdolls.TryGetValue(key, out var state)) return;
        Ragdolls.Remove(key); RagdollOrder.Remove(state.Node);
    }
    private static void RestoreAllShadows() { foreach (var state in Enemies.Values) state.RestoreShadows(); }
    private static bool IsShadowLikeEnemy(EnemyAgent? enemy)
    {
        if (enemy == null) return false;
        try
        {
            var dataId = enemy.EnemyDataID;
            // unchecked keeps the int-to-uint comparison valid for any table value.
            for (int i = 0; i < ShadowEnemyDataIds.Length; i++) if (dataId == unchecked((uint)ShadowEnemyDataIds[i])) return true;
        }
        catch { }
        // Falls back to name matching when the data ID gives no match or cannot be read.
        try { return enemy.name.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0 || enemy.name.IndexOf("blackthorn", StringComparison.OrdinalIgnoreCase) >= 0 || enemy.name.IndexOf("black_thorn", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch { return false; }
    }

    private static bool DetectShadowSuppressionSupport()
    {
        try
        {
            string vendor = SystemInfo.graphicsDeviceVendor ?? string.Empty; string name = SystemInfo.graphicsDeviceName ?? string.Empty;
            return vendor.IndexOf("amd", StringComparison.OrdinalIgnoreCase) < 0 && vendor.IndexOf("ati", StringComparison.OrdinalIgnoreCase) < 0 &&
                   name.IndexOf("amd", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("radeon", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("ati", StringComparison.OrdinalIgnoreCase) < 0;
        }
        catch { return false; }
    }

    private sealed class EnemyVisualState
    {
        private readonly RendererEntry[] _renderers;
        private bool _shadowsSuppressed;
        private EnemyVisualState(EnemyAgent? enemy, RendererEntry[] renderers) { Enemy = enemy; _renderers = renderers; Alive = IsEnemyAlive(enemy); }
        internal EnemyAgent? Enemy { get; set; }
        internal bool Alive { get; set; }
        internal bool Active { get; set; }
        internal static EnemyVisualState Capture(EnemyAgent enemy)
        {
            try
            {
                var renderers = enemy.GetComponentsInChildren<Renderer>(true); var entries = new RendererEntry[renderers.Length];
                for (int i = 0; i < renderers.Length; i++) entries[i] = new RendererEntry(renderers[i]);
                return new EnemyVisualState(enemy, entries);
            }
            catch (Exception error) { TrafficControlLog.InfoRateLimited("EnemyVisuals:Capture", "[EnemyVisuals] Failed to cache enemy renderers: " + error.Message, 2f); return new EnemyVisualState(enemy, Array.Empty<RendererEntry>()); }
        }
        internal void SuppressShadows()
        {
            if (!s_shadowSuppressionAllowed || IsShadowLikeEnemy(Enemy)) return;
            for (int i = 0; i < _renderers.Length; i++)
            {
                var entry = _renderers[i]; var renderer = entry.Renderer;
                if (renderer != null && renderer.shadowCastingMode != ShadowCastingMode.Off)
                {
                    // The original mode is saved only on the first suppression; later calls would
                    // otherwise save Off as the mode to restore.
                    if (!_shadowsSuppressed) entry.ShadowMode = renderer.shadowCastingMode;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            _shadowsSuppressed = true;
        }
        internal void RestoreShadows()
        {
            if (!_shadowsSuppressed) return;
            for (int i = 0; i < _renderers.Length; i++)
            {
                var entry = _renderers[i];
                if (entry.Renderer != null && entry.Renderer.shadowCastingMode != entry.ShadowMode) entry.Renderer.shadowCastingMode = entry.ShadowMode;
            }
            _shadowsSuppressed = false;
        }
    }

    private sealed class RagdollState
    {
        internal RagdollState(ES_Dead? deadState, LinkedListNode<ulong> node) { DeadState = deadState; Node = node; }
        internal ES_Dead? DeadState { get; }
        internal LinkedListNode<ulong> Node { get; }
    }

    private sealed class RendererEntry
    {
        /// <summary>
        /// A null renderer records Off, and restore skips it anyway.
        /// </summary>
        internal RendererEntry(Renderer renderer) { Renderer = renderer; ShadowMode = renderer != null ? renderer.shadowCastingMode : ShadowCastingMode.Off; }
        internal Renderer? Renderer { get; }
        internal ShadowCastingMode ShadowMode { get; set; }
    }
}
