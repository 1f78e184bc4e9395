// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: it hands on to
// Lib.Harmony's class processor, which patches what that one type declares.
using System;

namespace HarmonyLib
{
    public static class HarmonyXPatchAll
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
