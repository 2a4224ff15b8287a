/*
 * Lets a pickaxe reach ore set back behind a wall or floor. A melee swing damages only the
 * nearest collider it touches, so a wall in front of a recessed MineRock5 chunk takes the hit.
 * After the local player's pickaxe swing that damaged no MineRock5, a thin sphere cast along the
 * crosshair, within the attack's range, finds the nearest MineRock5 chunk and hits it with the
 * weapon's damage. The swing's prefix and the MineRock5.Damage prefix track whether ore was hit.
 */
using HarmonyLib;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    internal static class PrecisionMiningPatches
    {
        /// <summary>
        /// Cleared as a swing starts and set by any MineRock5 damage during it.
        /// </summary>
        private static bool _swingHitOre;

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyPrefix]
        private static void DoMeleeAttackPrefix()
        {
            _swingHitOre = false;
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        [HarmonyPrefix]
        private static void MineRock5DamagePrefix()
        {
            _swingHitOre = true;
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyPostfix]
        private static void DoMeleeAttackPostfix(Attack __instance)
        {
            if (!BaseAndCraftingQoLPlugin.PrecisionMiningEnabled.Value || _swingHitOre)
                return;

            // Only the local player's swings with a weapon that deals pickaxe damage.
            Humanoid attacker = __instance.m_character;
            ItemDrop.ItemData weapon = __instance.m_weapon;
            if (attacker == null || attacker != Player.m_localPlayer || weapon == null || weapon.m_shared.m_damages.m_pickaxe <= 0f)
                return;

            Vector3 dir = attacker.GetLookDir();
            MineRock5 rock = null;
            RaycastHit best = default(RaycastHit);
            foreach (RaycastHit hit in Physics.SphereCastAll(attacker.GetEyePoint(), BaseAndCraftingQoLPlugin.PrecisionMiningRadius.Value, dir, __instance.m_attackRange))
            {
                // Walls and floors in the way are passed over; the nearest ore chunk wins.
                MineRock5 candidate = hit.collider.GetComponentInParent<MineRock5>();
                if (candidate != null && (rock == null || hit.distance < best.distance))
                {
                    rock = candidate;
                    best = hit;
                }
            }

            if (rock == null)
                return;

            rock.Damage(new HitData
            {
                m_damage = weapon.m_shared.m_damages,
                m_toolTier = weapon.m_shared.m_toolTier,
                m_point = best.point,
                m_dir = dir,
                m_hitCollider = best.collider,
                m_attacker = attacker
            });
        }
    }
}
