/*
 * Shortens the portal waits in Player.UpdateTeleport. The game moves the player once its teleport
 * timer passes 2 seconds and ends a distant teleport only after 8 seconds, once the area is ready.
 * The transpiler follows each of those two constants with a call to a static helper that takes the
 * game's value and returns the configured wait instead while the feature is on, so the area-ready
 * check stays in place and a changed entry takes effect on the next frame.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace BaseAndCraftingQoL
{
    internal static class TeleportPatches
    {
        private static readonly MethodInfo FadeDelayMethod = AccessTools.Method(typeof(TeleportPatches), nameof(FadeDelay));
        private static readonly MethodInfo DistantWaitMethod = AccessTools.Method(typeof(TeleportPatches), nameof(DistantWait));

        /// <summary>
        /// MinFadeDelay while fast teleport is on; otherwise the game's own 2 s.
        /// </summary>
        public static float FadeDelay(float gameDelay)
        {
            return BaseAndCraftingQoLPlugin.FastTeleportEnabled.Value ? BaseAndCraftingQoLPlugin.MinFadeDelay.Value : gameDelay;
        }

        /// <summary>
        /// Same pattern for the distant wait, MinDistantWait instead of the game's 8 s.
        /// </summary>
        public static float DistantWait(float gameWait)
        {
            return BaseAndCraftingQoLPlugin.FastTeleportEnabled.Value ? BaseAndCraftingQoLPlugin.MinDistantWait.Value : gameWait;
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UpdateTeleportTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codes.Count; i++)
            {
                // Every load of 2 or 8 in the method is one of the two waits; the helper call is
                // inserted after the load, so labels on the load stay where they were.
                if (codes[i].Is(OpCodes.Ldc_R4, 2f))
                    codes.Insert(++i, new CodeInstruction(OpCodes.Call, FadeDelayMethod));
                else if (codes[i].Is(OpCodes.Ldc_R4, 8f))
                    codes.Insert(++i, new CodeInstruction(OpCodes.Call, DistantWaitMethod));
            }
            return codes;
        }
    }
}
