/*
 * Decides whether an instanced render feature is vegetation by looking at its descriptor and game
 * object names. Features with an enemy root or dynamic transforms are rejected before any name is
 * checked. The two names are then joined, lowercased and tested against exclusion words before the
 * plant keywords, so an exclusion always wins. Any exception returns false.
 */
using IRF;
using UnityEngine;

namespace PerformanceTrafficControl.Optimization;

internal static class VegetationClassifier
{
    internal static bool IsVegetation(InstancedRenderFeature irf, out string descriptorName)
    {
        // Set before any early return so that the out value is always assigned, including for a
        // null feature.
        descriptorName = string.Empty;
        if (irf == null)
        {
            return false;
        }

        try
        {
            descriptorName = irf.Descriptor?.name ?? string.Empty;
            string objectName = irf.gameObject?.name ?? string.Empty;

            // An enemy root or a dynamic transform buffer excludes the feature
            // regardless of its name.
            if (irf.m_enemyRoot != null || irf.DynamicTransforms)
            {
                return false;
            }

            // Joining the names lets a keyword in either one match. For example, "Grass_01|Cable"
            // is rejected by the cable exclusion even though grass matches.
            string name = (descriptorName + "|" + objectName).ToLowerInvariant();
            if (name.Contains("enemy") || name.Contains("tentacle") || name.Contains("cable") || name.Contains("ragdoll"))
            {
                return false;
            }

            return name.Contains("plant") || name.Contains("grass") || name.Contains("ivy") || name.Contains("fern")
                || name.Contains("flower") || name.Contains("mushroom") || name.Contains("vine")
                || name.Contains("tree") || name.Contains("branch") || name.Contains("weed")
                || name.Contains("monstera") || name.Contains("philodendron") || name.Contains("banana")
                || name.Contains("poppy") || name.Contains("ficus") || name.Contains("tropicalstick")
                || name.Contains("snakeplant");
        }
        catch
        {
            return false;
        }
    }
}
