// Replacement for HarmonyX's Harmony.PatchAll(Type): patches what the given class declares, not
// its nested classes, through the real Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
