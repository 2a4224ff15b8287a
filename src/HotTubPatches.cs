/*
 * Harmony patches that feed the tracker. Every Fireplace registers on Awake, and a successful
 * chair interaction by the local player records the chair. Both SE_Rested comfort calculations are
 * then post-processed, so a local player in a tub gets their highest remembered comfort.
 */
using HarmonyLib;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    internal static class HotTubPatches
    {
        [HarmonyPatch(typeof(Fireplace), "Awake")]
        [HarmonyPostfix]
        private static void FireplaceAwakePostfix(Fireplace __instance)
        {
            HotTubTracker.RegisterFireplace(__instance);
        }

        // Track if player is sitting in Chair
        [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
        [HarmonyPostfix]
        private static void ChairInteractPostfix(Chair __instance, Humanoid human, bool __result)
        {
            if (__result && human == Player.m_localPlayer)
            {
                HotTubTracker.SetSatChair(__instance);
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new System.Type[] { typeof(Player) })]
        [HarmonyPostfix]
        private static void CalculateComfortLevelPlayerPostfix(Player player, ref int __result)
        {
            ApplyHotTubComfort(player, ref __result);
        }

        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new System.Type[] { typeof(bool), typeof(Vector3) })]
        [HarmonyPostfix]
        private static void CalculateComfortLevelPosPostfix(ref int __result)
        {
            // This overload gets no player, so the local player is used.
            ApplyHotTubComfort(Player.m_localPlayer, ref __result);
        }

        private static void ApplyHotTubComfort(Player player, ref int comfort)
        {
            // Does nothing when the buff is disabled or for any player other than the local one.
            if (!BaseAndCraftingQoLPlugin.HotTubBuffEnabled.Value || player == null || player != Player.m_localPlayer) return;

            // The maximum is updated on every calculation, even outside a tub, so comfort reached
            // anywhere raises the remembered value.
            int maxComfort = HotTubTracker.UpdateAndGetMaxComfort(player, comfort);

            if (HotTubTracker.IsPlayerInHotTub(player))
            {
                // Only ever raises the result. For example, a calculated 4 with a remembered 9
                // becomes 9 while soaking.
                if (maxComfort > comfort)
                {
                    comfort = maxComfort;
                }
            }
        }
    }
}
