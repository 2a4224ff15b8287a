/*
 * Makes a failed idol upgrade at the Forge of Potential cost only the idol. The game's failure
 * path consumes the idol and the upgrade materials; the prefix removes the idol itself and skips
 * that path, so the materials stay in the inventory. Successful upgrades are left alone.
 */
using HarmonyLib;

namespace BaseAndCraftingQoL
{
    internal static class IdolUpgradePatches
    {
        [HarmonyPatch(typeof(PotentialForge), "OnUpgradeFailed")]
        [HarmonyPrefix]
        private static bool OnUpgradeFailedPrefix(Inventory inventory, ItemDrop.ItemData idol)
        {
            if (!BaseAndCraftingQoLPlugin.SafeIdolUpgradeEnabled.Value)
                return true;

            inventory.RemoveItem(idol);
            // Skips the game's failure path, which would consume the materials as well.
            return false;
        }
    }
}
