/*
 * Stand-in for two members of the Harmony build that the loader ships and Lib.Harmony lacks:
 * PatchAll(Type) and UnpatchSelf(). The plug-in calls them as they are; these hand on to
 * Lib.Harmony, the real patch library.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyLoaderExtensions
    {
        /// <summary>Applies the annotated patch methods of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
