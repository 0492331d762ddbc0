/*
 * Keeps the wind volume camera's update within its affector limit. Before each
 * WindVolumeCamera.UpdateVolume, the prefix takes every non-null affector past MAX_AFFECTOR_COUNT
 * out of the shared WindVolumeAffector.instances list, and the finalizer puts them back
 * afterwards. Suppressed carries those affectors from prefix to finalizer, so the two work as a
 * pair around each call. The module hands the config to the patch class and applies its patches.
 */
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using PerformanceTrafficControl.Core;
using PerformanceTrafficControl.Modules;
using UnityEngine;
using WindVolume;

namespace PerformanceTrafficControl.Optimization;

internal sealed class WindVolumeCapacityModule : TrafficControlModuleBase
{
    public override string Name => "WindVolume capacity guard";

    public override void Initialize(TrafficControlModuleContext context)
    {
        WindVolumeCapacityPatches.Configure(context.Config);
        context.Harmony.PatchAll(typeof(WindVolumeCapacityPatches));
    }
}

[HarmonyPatch(typeof(WindVolumeCamera), "UpdateVolume")]
internal static class WindVolumeCapacityPatches
{
    private static readonly System.Collections.Generic.List<WindVolumeAffector> Suppressed = new();
    private static TrafficControlConfig? s_config;
    private static float s_nextReportAt;

    internal static void Configure(TrafficControlConfig config)
    {
        s_config = config;
    }

    [HarmonyPrefix]
    private static void Prefix()
    {
        // Cleared first so that an early return leaves the finalizer nothing to add back.
        Suppressed.Clear();
        if (s_config?.WindVolumeCapacityGuardEnabled.Value != true ||
            WindVolumeAffector.instances is not { } affectors)
        {
            return;
        }

        var maximum = WindVolumeCamera.MAX_AFFECTOR_COUNT;
        if (maximum <= 0 || affectors.Count <= maximum)
            return;

        // The first maximum non-null affectors in list order are kept, and nulls are neither
        // counted nor removed. For example, 40 non-null affectors with a limit of 32 suppresses 8.
        var seen = 0;
        var iterator = affectors.GetEnumerator();
        while (iterator.MoveNext())
        {
            var affector = iterator.Current;
            if (affector == null)
                continue;

            if (seen++ < maximum)
                continue;

            Suppressed.Add(affector);
        }

        // Removal happens only after enumeration finishes, never while the list is being iterated.
        for (var i = 0; i < Suppressed.Count; i++)
            affectors.Remove(Suppressed[i]);

        // Logged at most once every 30 s. The first count is the list size before removal.
        if (Time.unscaledTime >= s_nextReportAt)
        {
            TrafficControlLog.Warning(
                $"[WindVolumeGuard] Affectors={affectors.Count + Suppressed.Count}/{maximum} " +
                $"suppressed={Suppressed.Count}.");
            s_nextReportAt = Time.unscaledTime + 30f;
        }
    }

    /// <summary>
    /// As a finalizer it runs even if UpdateVolume throws, so suppressed affectors always return to
    /// the list. They are appended at its end.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer()
    {
        if (WindVolumeAffector.instances is { } affectors)
        {
            for (var i = 0; i < Suppressed.Count; i++)
            {
                var affector = Suppressed[i];
                if (affector != null)
                    affectors.Add(affector);
            }
        }

        Suppressed.Clear();
    }
}
