// Stand-in for the one HarmonyX member that Lib.Harmony lacks, Harmony.PatchAll(Type).
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
