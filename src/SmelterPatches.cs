/*
 * Lets smelters take ore and fuel past their limit by rewriting one comparison in Smelter.OnAddOre
 * and OnAddFuel. Each transpiler swaps the first matching conditional branch for a call to a
 * static helper that takes the same two stack values and returns a bool, followed by brtrue to the
 * branch's original target, so the jump is taken whenever the helper allows the add.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace BaseAndCraftingQoL
{
    internal static class SmelterPatches
    {
        private static readonly MethodInfo CanAddOreMethod = AccessTools.Method(typeof(SmelterPatches), nameof(CanAddOre));
        private static readonly MethodInfo CanAddFuelMethod = AccessTools.Method(typeof(SmelterPatches), nameof(CanAddFuel));

        /// <summary>
        /// True whenever ore overfill is on; otherwise the same queueSize &lt; maxOre test the
        /// replaced branch made.
        /// </summary>
        public static bool CanAddOre(int queueSize, int maxOre)
        {
            return (BaseAndCraftingQoLPlugin.SmelterOverfillEnabled.Value && BaseAndCraftingQoLPlugin.AllowOverfillOre.Value) || queueSize < maxOre;
        }

        /// <summary>
        /// Same pattern for fuel, falling back to fuel &lt;= maxFuelMinusOne.
        /// </summary>
        public static bool CanAddFuel(float fuel, float maxFuelMinusOne)
        {
            return (BaseAndCraftingQoLPlugin.SmelterOverfillEnabled.Value && BaseAndCraftingQoLPlugin.AllowOverfillFuel.Value) || fuel <= maxFuelMinusOne;
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> OnAddOreTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].opcode == OpCodes.Blt_S || codes[i].opcode == OpCodes.Blt)
                {
                    // Only the first blt is replaced; if none is found the instructions come back
                    // unchanged.
                    object targetLabel = codes[i].operand;
                    codes[i] = new CodeInstruction(OpCodes.Call, CanAddOreMethod);
                    codes.Insert(i + 1, new CodeInstruction(OpCodes.Brtrue, targetLabel));
                    break;
                }
            }
            return codes;
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> OnAddFuelTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codes.Count; i++)
            {
                // Matches any form of ble, short or long, signed or unordered; again only the
                // first is replaced.
                if (codes[i].opcode == OpCodes.Ble_Un_S || codes[i].opcode == OpCodes.Ble_Un || codes[i].opcode == OpCodes.Ble_S || codes[i].opcode == OpCodes.Ble)
                {
                    object targetLabel = codes[i].operand;
                    codes[i] = new CodeInstruction(OpCodes.Call, CanAddFuelMethod);
                    codes.Insert(i + 1, new CodeInstruction(OpCodes.Brtrue, targetLabel));
                    break;
                }
            }
            return codes;
        }
    }
}
