using EnemyAgent = global::Enemies.EnemyAgent;
using EnemyAI = global::Enemies.EnemyAI;
using System;
using HarmonyLib;
using PerformanceTrafficControl.Core;

namespace PerformanceTrafficControl.Optimization;

/// <summary>
/// Every hook except the decay prefix runs through RunSafe, so one failure is logged and never
/// breaks the game method.
/// </summary>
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

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDead))]
    private static void EnemyAgentOnDeadPrefix(EnemyAgent __instance)
    {
        RunSafe(() => EnemyVisualRuntime.OnEnemyDead(__instance), "record enemy death");
    }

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

    private static void RunSafe(Action action, string operation)
    {
        // Failures are rate limited per operation, at most one log every 2 seconds for each.
        try { action(); }
        catch (Exception error) { TrafficControlLog.InfoRateLimited("EnemyVisuals:" + operation, "[EnemyVisuals] Failed to " + operation + ": " + error.Message, 2f); }
    }
}
