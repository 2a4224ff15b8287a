/*
 * Remembers, per player, the highest comfort level ever calculated and decides whether the player
 * counts as soaking in a tub. Tubs are recognised by "bathtub" in an object's name. Fireplaces
 * that match are collected as they wake. The last chair the local player sat in is kept, so a
 * seated check can run before the distance scan over the collected tubs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    internal static class HotTubTracker
    {
        private static readonly List<Fireplace> ActiveHotTubs = new List<Fireplace>();
        private const string MaxComfortKey = "HotTub_MaxAchievedComfort";
        private static Chair _satChair;

        /// <summary>
        /// Matches without regard to case, first on the component's own name, then on its root
        /// object's name, then on the m_name of the nearest Piece among its parents. The first
        /// match wins.
        /// </summary>
        public static bool IsHotTubObject(Component comp)
        {
            if (comp == null) return false;
            if (!string.IsNullOrEmpty(comp.name) && comp.name.IndexOf("bathtub", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (comp.transform.root != null && comp.transform.root.name.IndexOf("bathtub", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Piece p = comp.GetComponentInParent<Piece>();
            return p != null && !string.IsNullOrEmpty(p.m_name) && p.m_name.IndexOf("bathtub", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void RegisterFireplace(Fireplace fp)
        {
            // The Contains check stops a fireplace that wakes more than once from being listed
            // twice.
            if (fp != null && IsHotTubObject(fp) && !ActiveHotTubs.Contains(fp))
            {
                ActiveHotTubs.Add(fp);
            }
        }

        public static void SetSatChair(Chair chair)
        {
            _satChair = chair;
        }

        /// <summary>
        /// The maximum is stored as a string in the player's custom data, so it persists with that
        /// data. For example, with "7" stored and a current comfort of 5, it returns 7 and writes
        /// nothing. With a current comfort of 9, it stores "9" and returns 9. A stored value that
        /// can't be parsed falls back to the current comfort.
        /// </summary>
        public static int UpdateAndGetMaxComfort(Player player, int currentComfort)
        {
            if (player == null || player.m_customData == null) return currentComfort;
            int maxComfort = currentComfort;
            if (player.m_customData.TryGetValue(MaxComfortKey, out string val) && int.TryParse(val, out int parsed))
            {
                maxComfort = parsed;
            }
            if (currentComfort > maxComfort)
            {
                maxComfort = currentComfort;
                player.m_customData[MaxComfortKey] = maxComfort.ToString();
            }
            else if (!player.m_customData.ContainsKey(MaxComfortKey))
            {
                player.m_customData[MaxComfortKey] = maxComfort.ToString();
            }
            return maxComfort;
        }

        public static bool IsPlayerInHotTub(Player player)
        {
            if (player == null) return false;
            bool requireLit = BaseAndCraftingQoLPlugin.RequireHotTubLit.Value;
            // Sitting in a tub chair, the one the player is attached to now, returns true early.
            // When lighting is required, the Fireplace above the chair must be burning; if it
            // isn't, the distance scan below still runs.
            if (player.IsAttached() && _satChair != null && player.m_attachPoint != null && player.m_attachPoint.GetComponentInParent<Chair>() == _satChair && IsHotTubObject(_satChair))
            {
                if (!requireLit) return true;
                Fireplace fireplace = _satChair.GetComponentInParent<Fireplace>();
                if (fireplace != null && fireplace.IsBurning()) return true;
            }
            // Destroyed Unity objects compare equal to null, so this drops tubs that have been
            // removed from the world.
            ActiveHotTubs.RemoveAll(f => f == null);
            float radius = Mathf.Max(0.5f, BaseAndCraftingQoLPlugin.HotTubSoakRadius.Value);
            Vector3 playerPos = player.transform.position;
            foreach (var fp in ActiveHotTubs)
            {
                if (requireLit)
                {
                    ZNetView nview = fp.GetComponentInParent<ZNetView>();
                    // When lighting is required, a tub counts if it is burning or if its networked
                    // fuel value is above zero.
                    bool hasFuel = nview != null && nview.IsValid() && nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
                    if (!fp.IsBurning() && !hasFuel) continue;
                }
                Piece piece = fp.GetComponentInParent<Piece>();
                Vector3 hotTubPos = piece != null ? piece.transform.position : fp.transform.position;
                // The horizontal distance must be within the radius and the height difference
                // within 2.2. For example, with radius 2, a player 1.5 away horizontally and 1
                // above the tub counts as soaking.
                if (Utils.DistanceXZ(playerPos, hotTubPos) <= radius && Mathf.Abs(playerPos.y - hotTubPos.y) <= 2.2f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
