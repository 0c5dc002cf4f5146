/*
 * Lets a config setting replace a fixed 10f float literal in SE_Rested.GetNearbyComfortPieces. A
 * Harmony transpiler swaps the first matching constant for a call to GetRadius, so the method
 * reads the current setting each time it runs instead of a baked-in value.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace Tweaks
{
    internal static class ComfortRange
    {
        private const float VanillaRadius = 10f;

        /// <summary>
        /// Returns VanillaRadius when the feature is off or the setting is NaN or infinite, and
        /// clamps negatives to zero; for example -5 gives 0 and 25 gives 25.
        /// </summary>
        internal static float GetRadius()
        {
            if (!TweaksPlugin.CE_ComfortRange_Enabled.Value)
                return VanillaRadius;

            float radius = TweaksPlugin.CE_ComfortRange_Radius.Value;
            if (float.IsNaN(radius) || float.IsInfinity(radius))
                return VanillaRadius;

            return Mathf.Max(0f, radius);
        }

        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.GetNearbyComfortPieces))]
        private static class Patch_SE_Rested_GetNearbyComfortPieces
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                CodeMatcher matcher = new CodeMatcher(instructions)
                    .MatchForward(useEnd: false,
                        new CodeMatch(instruction =>
                            instruction.opcode == OpCodes.Ldc_R4 &&
                            instruction.operand is float value &&
                            Mathf.Approximately(value, VanillaRadius)));

                if (!matcher.IsValid)
                {
                    TweaksPlugin.Log.LogWarning("ComfortRange: comfort radius constant not found in SE_Rested.GetNearbyComfortPieces. Feature disabled.");
                    return matcher.InstructionEnumeration();
                }

                // A static call with no arguments pushes one float, the same stack effect as the
                // literal it replaces, so the surrounding IL needs no change.
                matcher.SetInstruction(new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(ComfortRange), nameof(GetRadius))));

                return matcher.InstructionEnumeration();
            }
        }
    }
}
