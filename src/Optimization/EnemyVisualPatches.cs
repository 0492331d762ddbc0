/*
 * Harmony hooks that forward enemy lifecycle events to EnemyVisualRuntime: setup and AI mode
 * changes register enemies, damage marks them active, and death, despawn, dead-state entry,
 * ragdoll toggles and corpse decay feed the pressure-mode bookkeeping. Every hook except the decay
 * prefix goes through RunSafe, so an exception in the runtime is logged and the game's own method
 * still completes.
 */
using System;
using Enemies;
using HarmonyLib;
using PerformanceTrafficControl.Core;

namespace PerformanceTrafficControl.Optimization;

[HarmonyPatch]
internal static class EnemyVisualPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
    private static void EnemyAgentSetupPostfix(EnemyAgent __instance)
    {
        RunSafe(() => EnemyVisualRuntime.RegisterEnemy(__instance), "register enemy");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ModeChange))]
    private static void EnemyAiModeChangePostfix(EnemyAI __instance)
    {
        RunSafe(() => EnemyVisualRuntime.OnModeChanged(__instance), "update enemy mode");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnTakeDamage))]
    private static void EnemyAgentTakeDamagePostfix(EnemyAgent __instance)
    {
        RunSafe(() => EnemyVisualRuntime.OnEnemyDamaged(__instance), "wake damaged enemy");
    }

    /// <summary>
    /// Being a prefix, this runs before the game's OnDead body, while the agent's components are
    /// still in their pre-death state.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
    private static void EnemyAgentOnDeadPrefix(EnemyAgent __instance)
    {
        RunSafe(() => EnemyVisualRuntime.OnEnemyDead(__instance), "record enemy death");
    }

    /// <summary>
    /// Also a prefix, so the cached renderer settings are written back and the entry removed before
    /// the game despawns the agent.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDeSpawn))]
    private static void EnemyAgentOnDespawnPrefix(EnemyAgent __instance)
    {
        RunSafe(() => EnemyVisualRuntime.OnEnemyDespawned(__instance), "remove despawned enemy");
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ES_Dead), nameof(ES_Dead.DecayDelayed))]
    private static void EnemyDecayPrefix(ES_Dead __instance, ref float duration)
    {
        // Called directly rather than through RunSafe, because the ref parameter must be passed
        // through to change the decay time the game uses.
        EnemyVisualRuntime.AdjustDecayDuration(__instance, ref duration);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ES_Dead), nameof(ES_Dead.CommonEnter))]
    private static void EnemyDeadEnterPostfix(ES_Dead __instance)
    {
        RunSafe(() => EnemyVisualRuntime.OnDeadStateEntered(__instance), "suppress corpse shadows");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ES_Dead), nameof(ES_Dead.SetRagdollEnabled))]
    private static void EnemyRagdollPostfix(ES_Dead __instance, bool enabled)
    {
        RunSafe(() => EnemyVisualRuntime.OnRagdollStateChanged(__instance, enabled), "update ragdoll budget");
    }

    /// <summary>
    /// Catches any exception from the runtime call, so a failure never escapes into the patched
    /// game method. The log key includes the operation name, so each kind of failure is rate
    /// limited separately at one message per two seconds.
    /// </summary>
    private static void RunSafe(Action action, string operation)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            TrafficControlLog.InfoRateLimited(
                "EnemyVisuals:" + operation,
                "[EnemyVisuals] Failed to " + operation + ": " + ex.Message,
                2f);
        }
    }
}
