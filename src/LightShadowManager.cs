/*
 * Limits which base lights cast shadows, by distance from the local player. Each pass walks the
 * flicker lights, turns shadows off beyond the configured distance, then sorts the rest by squared
 * distance and gives back the original shadow mode only to the nearest MaxShadowLights. The
 * starting mode is recorded once per light, so a light can be switched off and later restored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BaseAndCraftingQoL
{
    internal static class LightShadowManager
    {
        /// <summary>
        /// Weak-keyed, so an entry does not keep its Light alive. Lights whose recorded mode is
        /// None are never changed.
        /// </summary>
        private static readonly ConditionalWeakTable<Light, ShadowBackup> Backups = new ConditionalWeakTable<Light, ShadowBackup>();
        /// <summary>
        /// Reused across scans to avoid a new list each time; cleared at the start of every pass.
        /// </summary>
        private static readonly List<(Light light, float distSq)> Candidates = new List<(Light, float)>(64);

        public static void UpdateShadowBudget()
        {
            Player local = Player.m_localPlayer;
            if (local == null)
                return;

            var instances = LightFlicker.Instances;
            if (instances == null || instances.Count == 0)
                return;

            Vector3 playerPos = local.transform.position;
            // Compared in squared metres to avoid square roots: the default 20 m becomes 400.
            float maxDistSq = BaseAndCraftingQoLPlugin.ShadowLightDistance.Value * BaseAndCraftingQoLPlugin.ShadowLightDistance.Value;
            // A negative setting counts as 0, which turns off shadows on every candidate.
            int budget = Math.Max(0, BaseAndCraftingQoLPlugin.MaxShadowLights.Value);

            Candidates.Clear();
            for (int i = 0; i < instances.Count; i++)
            {
                // The is-pattern drops entries of another type and C# nulls; the second test uses
                // Unity's overloaded == to skip destroyed objects.
                if (!(instances[i] is LightFlicker flicker) || flicker == null)
                    continue;

                Light light = flicker.GetComponent<Light>();
                if (light == null || light.type == LightType.Directional)
                    continue;

                if (!Backups.TryGetValue(light, out ShadowBackup backup))
                {
                    backup = new ShadowBackup { Original = light.shadows };
                    Backups.Add(light, backup);
                }

                if (backup.Original == LightShadows.None)
                    continue;

                float distSq = (flicker.transform.position - playerPos).sqrMagnitude;
                if (distSq > maxDistSq)
                {
                    if (light.shadows != LightShadows.None)
                        light.shadows = LightShadows.None;
                    continue;
                }

                Candidates.Add((light, distSq));
            }

            if (Candidates.Count > 1)
            {
                Candidates.Sort((a, b) => a.distSq.CompareTo(b.distSq));
            }

            // Example with budget 4 and six lights in range: the four nearest get their original
            // mode back and the two farthest are set to None.
            for (int i = 0; i < Candidates.Count; i++)
            {
                Light light = Candidates[i].light;
                if (i < budget)
                {
                    if (Backups.TryGetValue(light, out ShadowBackup backup) && light.shadows != backup.Original)
                        light.shadows = backup.Original;
                }
                else if (light.shadows != LightShadows.None)
                {
                    light.shadows = LightShadows.None;
                }
            }
        }

        private sealed class ShadowBackup
        {
            public LightShadows Original;
        }
    }
}
