/*
 * Holds one global pressure level (Normal, High or Critical) and turns it into per-frame budgets
 * for physics queries, visual spawns and audio events, plus scaled limits and intervals for
 * callers. Budgets refill lazily: the first consume or claim call in each Unity frame compares
 * Time.frameCount with _budgetFrame and resets all three counters to the current level's amounts.
 * Only SetPressure and ResetForLevelExit change the level; each forces an immediate refill at the
 * new level and then notifies PressureChanged subscribers. Audio also keeps a per-key cooldown
 * table, which PruneAudioState trims and ResetForLevelExit clears along with the denial counters.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Diagnostics;
using UnityEngine;

namespace PerformanceTrafficControl.Api;

/// <summary>
/// Declared in rising severity, so IsHighOrWorse can compare with &gt;= and any level added here
/// must keep that order.
/// </summary>
public enum PerformancePressureLevel
{
    Normal,
    High,
    Critical
}

public static class TrafficControlPerformance
{
    /// <summary>
    /// Called with (previous, current) only when the level really changes; an exception in one
    /// handler is logged and does not reach the caller or the other handlers.
    /// </summary>
    public static event Action<PerformancePressureLevel, PerformancePressureLevel> PressureChanged;

    public static PerformancePressureLevel Level { get; private set; } = PerformancePressureLevel.Normal;
    public static bool IsHighOrWorse => Level >= PerformancePressureLevel.High;
    public static bool IsCritical => Level == PerformancePressureLevel.Critical;
    public static float SmoothedFps { get; private set; }
    public static float LearnedBaselineFps { get; private set; }
    /// <summary>
    /// Converts the rate to a frame time, e.g. 50 fps gives 20 ms; 0 means no measurement yet and
    /// avoids dividing by zero.
    /// </summary>
    public static float SmoothedFrameMilliseconds => SmoothedFps > 0.01f ? 1000f / SmoothedFps : 0f;
    /// <summary>
    /// Running totals since the last ResetForLevelExit, counted in cost units rather than calls, so
    /// one denied request of cost 4 adds 4.
    /// </summary>
    public static long DeniedPhysicsQueries { get; private set; }
    public static long DeniedVisualSpawns { get; private set; }
    public static long DeniedAudioEvents { get; private set; }
    /// <summary>
    /// Each step up in pressure halves the cap: 64 at Normal, 32 at High, 16 at Critical.
    /// </summary>
    public static int TransientVisualLimit => Level == PerformancePressureLevel.Critical ? 16
        : Level == PerformancePressureLevel.High ? 32 : 64;
    public static int RegisteredLightLimit => Level == PerformancePressureLevel.Critical ? 2
        : Level == PerformancePressureLevel.High ? 6 : 16;
    public static float VisualLifetimeScale => Level == PerformancePressureLevel.Critical ? 0.55f
        : Level == PerformancePressureLevel.High ? 0.78f : 1f;
    public static float ParticleEmissionScale => Level == PerformancePressureLevel.Critical ? 0.30f
        : Level == PerformancePressureLevel.High ? 0.62f : 1f;

    /// <summary>
    /// All or nothing: essential or non-positive costs pass without touching the budget, and a cost
    /// larger than what is left consumes nothing. Example: 5 remaining and cost 8 returns false,
    /// leaves 5 and adds 8 to DeniedPhysicsQueries.
    /// </summary>
    public static bool TryConsumePhysicsQueries(int cost = 1, bool essential = false)
    {
        if (essential || cost <= 0)
        {
            return true;
        }

        EnsureFrameBudgets();
        if (_physicsQueriesRemaining >= cost)
        {
            _physicsQueriesRemaining -= cost;
            return true;
        }

        DeniedPhysicsQueries += cost;
        return false;
    }

    /// <summary>
    /// Grants as much as is left instead of refusing, and counts the shortfall as denied. Example
    /// at Normal with a full frame: requesting 100 grants 96, leaves 0 and adds 4 to
    /// DeniedPhysicsQueries.
    /// </summary>
    public static int ClaimPhysicsQueries(int requested)
    {
        if (requested <= 0)
        {
            return 0;
        }

        EnsureFrameBudgets();
        int granted = Math.Min(requested, Math.Max(0, _physicsQueriesRemaining));
        _physicsQueriesRemaining -= granted;
        DeniedPhysicsQueries += requested - granted;
        return granted;
    }

    /// <summary>
    /// Same all-or-nothing rule as TryConsumePhysicsQueries, drawing on the visual spawn budget.
    /// </summary>
    public static bool TryConsumeVisualSpawn(int cost = 1, bool essential = false)
    {
        if (essential || cost <= 0)
        {
            return true;
        }

        EnsureFrameBudgets();
        if (_visualSpawnsRemaining >= cost)
        {
            _visualSpawnsRemaining -= cost;
            return true;
        }

        DeniedVisualSpawns += cost;
        return false;
    }

    /// <summary>
    /// Passes two gates in order, a per-key cooldown and then the per-frame event count, and each
    /// denied call adds 1 however it failed. Unscaled time keeps cooldowns running when the game's
    /// time scale changes.
    /// </summary>
    public static bool TryConsumeAudio(string key, float minimumInterval = 0f, bool essential = false)
    {
        if (essential)
        {
            return true;
        }

        EnsureFrameBudgets();
        float now = Time.unscaledTime;
        float pressureInterval = Level == PerformancePressureLevel.Critical ? 0.22f
            : Level == PerformancePressureLevel.High ? 0.1f : 0f;
        // Pressure sets a floor on the cooldown: at High, a requested 0.05 s becomes 0.1 s, while
        // a requested 0.3 s stays 0.3 s.
        float interval = Mathf.Max(minimumInterval, pressureInterval);
        if (AudioNextAllowedAt.TryGetValue(key, out float nextAllowed) && now < nextAllowed)
        {
            DeniedAudioEvents++;
            return false;
        }

        if (_audioEventsRemaining <= 0)
        {
            DeniedAudioEvents++;
            return false;
        }

        _audioEventsRemaining--;
        // The cooldown starts only on success, so denied calls do not push the next allowed time
        // back.
        AudioNextAllowedAt[key] = now + interval;
        return true;
    }

    /// <summary>
    /// Raises a refresh interval to a floor under pressure: 0.05 s becomes 0.12 s at High and 0.25
    /// s at Critical, and an interval already above the floor is kept.
    /// </summary>
    public static float GetUiInterval(float normalInterval)
    {
        return Level == PerformancePressureLevel.Critical
            ? Mathf.Max(normalInterval, 0.25f)
            : Level == PerformancePressureLevel.High
                ? Mathf.Max(normalInterval, 0.12f)
                : normalInterval;
    }

    public static int GetVisualComplexity(int normal, int high, int critical)
    {
        return Level switch
        {
            PerformancePressureLevel.Critical => critical,
            PerformancePressureLevel.High => high,
            _ => normal
        };
    }

    /// <summary>
    /// Only records the values for readers; changing the level is left to SetPressure.
    /// </summary>
    internal static void UpdateMeasurements(float smoothedFps, float learnedBaselineFps)
    {
        SmoothedFps = smoothedFps;
        LearnedBaselineFps = learnedBaselineFps;
    }

    /// <summary>
    /// Setting the current level again does nothing: no event and no refill.
    /// </summary>
    internal static void SetPressure(PerformancePressureLevel level)
    {
        if (Level == level)
        {
            return;
        }

        PerformancePressureLevel previous = Level;
        Level = level;
        // Clearing the frame marker makes the next line refill now, so a move to Critical
        // mid-frame cuts the remaining budget to Critical amounts at once.
        _budgetFrame = -1;
        EnsureFrameBudgets();
        // Raised after Level is updated, so subscribers reading Level see the new value.
        RaisePressureChanged(previous, level);
    }

    /// <summary>
    /// Drops keys whose next-allowed time lies more than staleAfterSeconds in the past. Keys are
    /// gathered first because a Dictionary cannot be changed while it is being enumerated, and the
    /// list is reused to avoid allocating.
    /// </summary>
    internal static void PruneAudioState(float now, float staleAfterSeconds)
    {
        AudioKeysToRemove.Clear();
        foreach (KeyValuePair<string, float> entry in AudioNextAllowedAt)
        {
            if (now - entry.Value > staleAfterSeconds)
            {
                AudioKeysToRemove.Add(entry.Key);
            }
        }

        for (int i = 0; i < AudioKeysToRemove.Count; i++)
        {
            AudioNextAllowedAt.Remove(AudioKeysToRemove[i]);
        }
        AudioKeysToRemove.Clear();
    }

    /// <summary>
    /// SetPressure runs first so subscribers hear about the return to Normal. LearnedBaselineFps is
    /// kept, while the smoothed rate and denial totals go back to zero.
    /// </summary>
    internal static void ResetForLevelExit()
    {
        SetPressure(PerformancePressureLevel.Normal);
        SmoothedFps = 0f;
        DeniedPhysicsQueries = 0;
        DeniedVisualSpawns = 0;
        DeniedAudioEvents = 0;
        AudioNextAllowedAt.Clear();
        AudioKeysToRemove.Clear();
        _budgetFrame = -1;
        EnsureFrameBudgets();
    }

    /// <summary>
    /// Unused budget from an earlier frame is discarded, not carried over.
    /// </summary>
    private static void EnsureFrameBudgets()
    {
        int frame = Time.frameCount;
        if (_budgetFrame == frame)
        {
            return;
        }

        _budgetFrame = frame;
        switch (Level)
        {
            case PerformancePressureLevel.Critical:
                _physicsQueriesRemaining = 24;
                _visualSpawnsRemaining = 3;
                _audioEventsRemaining = 3;
                break;
            case PerformancePressureLevel.High:
                _physicsQueriesRemaining = 48;
                _visualSpawnsRemaining = 8;
                _audioEventsRemaining = 6;
                break;
            default:
                _physicsQueriesRemaining = 96;
                _visualSpawnsRemaining = 24;
                _audioEventsRemaining = 12;
                break;
        }
    }

    private static void RaisePressureChanged(
        PerformancePressureLevel previous,
        PerformancePressureLevel current)
    {
        // The delegate is copied so the null check and the invocation use the same subscriber
        // list.
        Action<PerformancePressureLevel, PerformancePressureLevel> subscribers = PressureChanged;
        if (subscribers == null)
        {
            return;
        }

        // Each handler is invoked on its own so one that throws does not stop the handlers after
        // it.
        foreach (Delegate subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action<PerformancePressureLevel, PerformancePressureLevel>)subscriber)(previous, current);
            }
            catch (Exception exception)
            {
                // All handler failures share one rate-limit key, so at most one message is logged
                // every 2 seconds.
                TrafficControlLog.InfoRateLimited(
                    "PerformanceApi:PressureChanged",
                    $"A performance pressure subscriber failed: {exception.Message}",
                    2f);
            }
        }
    }

    private static readonly Dictionary<string, float> AudioNextAllowedAt = new Dictionary<string, float>(StringComparer.Ordinal);
    private static readonly List<string> AudioKeysToRemove = new List<string>();
    /// <summary>
    /// Starts at -1, which Time.frameCount never equals, so the first call always refills.
    /// </summary>
    private static int _budgetFrame = -1;
    private static int _physicsQueriesRemaining;
    private static int _visualSpawnsRemaining;
    private static int _audioEventsRemaining;
}
