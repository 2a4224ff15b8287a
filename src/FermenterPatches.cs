/*
 * Adds remaining fermentation time, or progress as a percentage, to a fermenter's hover text while
 * it is fermenting. Status and elapsed time come from the fermenter's non-public GetStatus and
 * GetFermentationTime through reflection.
 */
using System;
using HarmonyLib;

namespace BaseAndCraftingQoL
{
    internal static class FermenterPatches
    {
        /// <summary>
        /// Looked up once; if either is missing the postfix does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GetStatusMethod = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly System.Reflection.MethodInfo GetFermentationTimeMethod = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");

        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        [HarmonyPostfix]
        private static void GetHoverTextPostfix(Fermenter __instance, ref string __result)
        {
            if (!BaseAndCraftingQoLPlugin.FermenterTimerEnabled.Value || __instance == null || GetStatusMethod == null || GetFermentationTimeMethod == null)
                return;

            var status = GetStatusMethod.Invoke(__instance, null);
            if (status == null || (int)status != 1) // 1 = Fermenting
                return;

            double elapsed = (double)GetFermentationTimeMethod.Invoke(__instance, null);
            // Duration floored at 1 s so the percentage never divides by zero; remaining never
            // drops below 0.
            double duration = Math.Max(1.0, __instance.m_fermentationDuration);
            double remaining = Math.Max(0.0, duration - elapsed);

            if (BaseAndCraftingQoLPlugin.FermenterShowAsPercentage.Value)
            {
                // Clamped to 0 to 100 and truncated: 1200 s elapsed of 2400 shows 50%.
                int percent = (int)Math.Min(100.0, Math.Max(0.0, (elapsed / duration) * 100.0));
                __result += $"\n(<color=#FFFF80>{percent}%</color>)";
            }
            else
            {
                // Within half a second of done, the localized ready text is shown, or plain Ready
                // when no Localization instance exists.
                if (remaining <= 0.5)
                {
                    string readyText = Localization.instance != null ? Localization.instance.Localize("$hud_ready") : "Ready";
                    __result += $"\n(<color=#00FF00>{readyText}</color>)";
                }
                else
                {
                    TimeSpan t = TimeSpan.FromSeconds(remaining);
                    // Hours include whole days: 90000 s shows 25h 00m 00s and 3725 s shows 01h 02m
                    // 05s, while 125 s shows 02m 05s.
                    if (t.TotalHours >= 1.0)
                    {
                        __result += $"\n(<color=#FFFF80>{(int)t.TotalHours:D2}h {t.Minutes:D2}m {t.Seconds:D2}s</color>)";
                    }
                    else if (t.Minutes > 0)
                    {
                        __result += $"\n(<color=#FFFF80>{t.Minutes:D2}m {t.Seconds:D2}s</color>)";
                    }
                    else
                    {
                        __result += $"\n(<color=#FFFF80>{t.Seconds:D2}s</color>)";
                    }
                }
            }
        }
    }
}
