/*
 * Throttles per-frame work in large bases. Settled building pieces update wear on a staggered
 * per-piece timer under a per-frame cap, flickering lights far from the player stop updating, new
 * smoke past a count gets preset timings, and ZNetScene's per-frame object creation limit is
 * lowered. The wear budget is a counter shared by the prefix and ResetFrameBudget, keyed to
 * Time.frameCount, so it resets on whichever of them runs first in a frame.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    internal static class OptimizerPatches
    {
        /// <summary>
        /// One timer per piece, weak-keyed so a destroyed piece's entry goes away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<WearNTear, WearTimer> WearTimers = new ConditionalWeakTable<WearNTear, WearTimer>();
        private static readonly FieldInfo WearCreateTimeField = AccessTools.Field(typeof(WearNTear), "m_createTime");
        private static readonly FieldInfo WearClearCachedField = AccessTools.Field(typeof(WearNTear), "m_clearCachedSupport");
        private static readonly FieldInfo SmokeFadeTimeField = AccessTools.Field(typeof(Smoke), "m_fadetime");
        private static readonly FieldInfo SmokeTimeField = AccessTools.Field(typeof(Smoke), "m_time");

        private static int _lastFrame = -1;
        private static int _wearUpdatesThisFrame;

        public static void ResetFrameBudget()
        {
            int frame = Time.frameCount;
            if (frame == _lastFrame)
                return;
            _lastFrame = frame;
            _wearUpdatesThisFrame = 0;
        }

        /// <summary>
        /// Returning false skips the game's UpdateWear for this call; returning true lets it run.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        [HarmonyPrefix]
        private static bool UpdateWearPrefix(WearNTear __instance, float time)
        {
            if (!BaseAndCraftingQoLPlugin.BaseOptimizerEnabled.Value || __instance == null)
                return true;

            if (WearCreateTimeField != null)
            {
                float createTime = (float)WearCreateTimeField.GetValue(__instance);
                // Pieces with a negative create time, or aged 35 seconds or less, always update
                // normally and are not counted.
                if (createTime < 0f || time - createTime <= 35f)
                    return true;
            }

            // A pending support-cache clear also bypasses throttling.
            if (WearClearCachedField != null && (bool)WearClearCachedField.GetValue(__instance))
                return true;

            ResetFrameBudget();
            int budget = BaseAndCraftingQoLPlugin.MaxWearUpdatesPerFrame.Value;
            // The budget is tested before the timer, so a piece refused here keeps its due time
            // and tries again on its next call; 0 or less means no cap.
            if (budget > 0 && _wearUpdatesThisFrame >= budget)
                return false;

            if (!WearTimers.TryGetValue(__instance, out WearTimer timer))
            {
                float step = Math.Max(0.5f, BaseAndCraftingQoLPlugin.WearUpdateInterval.Value);
                // The first sighting only schedules and skips the update; the offset spreads
                // pieces across one interval. Example with step 5 and instance ID -1234: 34 * 0.01
                // * 5 = 1.7 s from now.
                float stagger = (Math.Abs(__instance.GetInstanceID()) % 100) * 0.01f * step;
                timer = new WearTimer { NextAllowedTime = time + stagger };
                WearTimers.Add(__instance, timer);
                return false;
            }

            if (time < timer.NextAllowedTime)
                return false;

            // Interval floored at 0.5 s; only updates that get past this point count toward the
            // frame budget.
            timer.NextAllowedTime = time + Math.Max(0.5f, BaseAndCraftingQoLPlugin.WearUpdateInterval.Value);
            _wearUpdatesThisFrame++;
            return true;
        }

        [HarmonyPatch(typeof(LightFlicker), "CustomUpdate")]
        [HarmonyPrefix]
        private static bool LightFlickerUpdatePrefix(LightFlicker __instance)
        {
            if (!BaseAndCraftingQoLPlugin.BaseOptimizerEnabled.Value)
                return true;

            Player local = Player.m_localPlayer;
            if (local == null || __instance == null)
                return true;

            float maxDist = BaseAndCraftingQoLPlugin.LightFlickerDistance.Value;
            // A distance of 0 or less turns this cull off.
            if (maxDist <= 0f)
                return true;

            // Squared compare: the default 35 m allows up to 1225.
            return (__instance.transform.position - local.transform.position).sqrMagnitude <= maxDist * maxDist;
        }

        [HarmonyPatch(typeof(Smoke), "Awake")]
        [HarmonyPostfix]
        private static void SmokeAwakePostfix(Smoke __instance)
        {
            if (!BaseAndCraftingQoLPlugin.BaseOptimizerEnabled.Value || __instance == null)
                return;

            int cap = BaseAndCraftingQoLPlugin.MaxSmokeCount.Value;
            // Not a hard limit: the new smoke still exists, and only its m_time and m_fadetime are
            // preset once the total exceeds the cap; the ?. skips a field that was not found.
            if (cap <= 0 || Smoke.GetTotalSmoke() <= cap)
                return;

            SmokeTimeField?.SetValue(__instance, 1.5f);
            SmokeFadeTimeField?.SetValue(__instance, 0.75f);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
        [HarmonyPrefix]
        private static void CreateObjectsSortedPrefix(ref int maxCreatedPerFrame)
        {
            ClampObjectCreation(ref maxCreatedPerFrame);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateDistantObjects")]
        [HarmonyPrefix]
        private static void CreateDistantObjectsPrefix(ref int maxCreatedPerFrame)
        {
            ClampObjectCreation(ref maxCreatedPerFrame);
        }

        private static void ClampObjectCreation(ref int maxCreatedPerFrame)
        {
            if (!BaseAndCraftingQoLPlugin.BaseOptimizerEnabled.Value)
                return;

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
                return;

            int cap = BaseAndCraftingQoLPlugin.MaxObjectsCreatedPerFrame.Value;
            // Only lowers the game's value, never raises it: 100 passed with cap 10 becomes 10.
            // Skipped with no local player or while teleporting, so creation then runs at the
            // game's own rate.
            if (cap > 0 && maxCreatedPerFrame > cap)
                maxCreatedPerFrame = cap;
        }

        private sealed class WearTimer
        {
            public float NextAllowedTime;
        }
    }
}
