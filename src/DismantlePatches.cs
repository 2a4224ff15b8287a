/*
 * Lets boats and carts be removed with the building tool and can send their build materials
 * straight to the player's inventory. A piece counts as a vehicle when a Ship or Vagon sits on it,
 * above it or below it; Awake and CanBeRemoved patches mark such pieces removable, the
 * crafting-station check is bypassed, and ship removal is refused only when another player is
 * aboard. Player.RemovePiece is bracketed by a flag so the DropResources prefix can tell a hammer
 * removal from other destruction and pay out the materials itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    internal static class DismantlePatches
    {
        private static readonly FieldInfo ShipPlayersField = AccessTools.Field(typeof(Ship), "m_players");
        /// <summary>
        /// True only between the prefix and postfix of Player.RemovePiece; read by
        /// DropResourcesPrefix.
        /// </summary>
        private static bool _isHammerRemoving;

        private static bool IsVehiclePiece(Piece piece)
        {
            if (piece == null) return false;
            // Check if it's a Ship or a Vagon (Cart)
            return piece.GetComponentInChildren<Ship>() != null ||
                   piece.GetComponentInParent<Ship>() != null ||
                   piece.GetComponentInChildren<Vagon>() != null ||
                   piece.GetComponentInParent<Vagon>() != null;
        }

        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void PieceAwakePostfix(Piece __instance)
        {
            if (BaseAndCraftingQoLPlugin.DismantleVehiclesEnabled.Value && IsVehiclePiece(__instance))
            {
                // Sets the flag as each vehicle piece wakes, apart from the CanBeRemoved postfix
                // below.
                __instance.m_canBeRemoved = true;
            }
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        [HarmonyPostfix]
        private static void PieceCanBeRemovedPostfix(Piece __instance, ref bool __result)
        {
            if (!BaseAndCraftingQoLPlugin.DismantleVehiclesEnabled.Value) return;

            if (IsVehiclePiece(__instance))
            {
                // Calls the ship prefix directly as a helper, not through Harmony. When that
                // prefix returns true early, for example with AllowDismantleWhileOnBoard off or no
                // local player, shipResult keeps its true value.
                Ship ship = __instance.GetComponentInChildren<Ship>() ?? __instance.GetComponentInParent<Ship>();
                if (ship != null)
                {
                    bool shipResult = true;
                    ShipCanBeRemovedPrefix(ship, ref shipResult);
                    if (!shipResult)
                    {
                        __result = false;
                        return;
                    }
                }
                // Vehicles that get this far are always reported removable, overriding the game's
                // own result.
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPrefix]
        private static void RemovePiecePrefix()
        {
            _isHammerRemoving = true;
        }
 
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPostfix]
        private static void RemovePiecePostfix()
        {
            _isHammerRemoving = false;
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        [HarmonyPrefix]
        private static bool CheckCanRemovePiecePrefix(Piece piece, ref bool __result)
        {
            // Returning false skips the game's check entirely, so vehicle pieces pass whatever it
            // would have tested.
            if (!BaseAndCraftingQoLPlugin.DismantleVehiclesEnabled.Value || !BaseAndCraftingQoLPlugin.IgnoreCraftingStationForVehicles.Value)
                return true;

            if (IsVehiclePiece(piece))
            {
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(Ship), "CanBeRemoved")]
        [HarmonyPrefix]
        private static bool ShipCanBeRemovedPrefix(Ship __instance, ref bool __result)
        {
            if (!BaseAndCraftingQoLPlugin.DismantleVehiclesEnabled.Value || !BaseAndCraftingQoLPlugin.AllowDismantleWhileOnBoard.Value)
                return true;

            if (__instance == null) return true;

            Player local = Player.m_localPlayer;
            if (local == null) return true;

            // m_players is read by reflection; if the field is missing or not a List<Player>,
            // passengers is null and removal is allowed.
            var passengers = ShipPlayersField?.GetValue(__instance) as List<Player>;
            if (passengers != null)
            {
                foreach (Player player in passengers)
                {
                    if (player != null && player != local)
                    {
                        __result = false;
                        // Any other non-null player aboard blocks removal; the local player alone
                        // does not.
                        return false;
                    }
                }
            }

            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Piece), "DropResources")]
        [HarmonyPrefix]
        private static bool DropResourcesPrefix(Piece __instance, HitData hitData)
        {
            // Only hammer removals with no hit data are handled here; every other case keeps the
            // game's normal drop.
            if (!BaseAndCraftingQoLPlugin.DismantleVehiclesEnabled.Value || !_isHammerRemoving || hitData != null)
                return true;

            if (!BaseAndCraftingQoLPlugin.CollectPartsToInventory.Value || !IsVehiclePiece(__instance))
                return true;

            Player player = Player.m_localPlayer;
            if (player == null || __instance.m_resources == null)
                return true;

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return true;

            Vector3 dropPos = player.transform.position + player.transform.forward * 0.5f + Vector3.up * 0.5f;

            foreach (Piece.Requirement req in __instance.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0)
                    continue;

                int remaining = req.m_amount;
                GameObject prefab = req.m_resItem.gameObject;

                // Tries the whole amount first, then one item at a time to fill partial room.
                // Example: 30 items with room for 12 adds 12 singly and leaves 18.
                if (inventory.CanAddItem(prefab, remaining) && inventory.AddItem(prefab, remaining))
                {
                    remaining = 0;
                }
                else
                {
                    while (remaining > 0 && inventory.CanAddItem(prefab, 1) && inventory.AddItem(prefab, 1))
                    {
                        remaining--;
                    }
                }

                if (remaining > 0)
                {
                    ItemDrop.ItemData data = req.m_resItem.m_itemData;
                    // Leftovers drop in stacks no larger than the item's max stack size, floored
                    // at 1: 18 left with a max of 10 drops 10 then 8, half a metre in front of and
                    // above the player.
                    int maxStack = Math.Max(1, data.m_shared.m_maxStackSize);
                    while (remaining > 0)
                    {
                        int chunk = Math.Min(remaining, maxStack);
                        ItemDrop.DropItem(data, chunk, dropPos, Quaternion.identity);
                        remaining -= chunk;
                    }
                }
            }

            // When the piece has no destruction effect to play, its place effect is created at the
            // piece instead.
            WearNTear wnt = __instance.GetComponentInParent<WearNTear>() ?? __instance.GetComponentInChildren<WearNTear>();
            if (wnt == null || wnt.m_destroyedEffect == null || !wnt.m_destroyedEffect.HasEffects())
            {
                if (__instance.m_placeEffect != null && __instance.m_placeEffect.HasEffects())
                {
                    __instance.m_placeEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f, -1, default(ZDOID));
                }
            }

            // Skips the game's own DropResources, so the materials are not handed out a second
            // time.
            return false;
        }
    }
}
