// Stand-in for HarmonyX, the Harmony that BepInEx ships: its Harmony.PatchAll(Type), which
// Lib.Harmony lacks, handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
