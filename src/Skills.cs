/*
 * Adjusts skill loss on death and skill gain through two config-driven Harmony prefixes. The death
 * patch replaces the factor passed to Skills.LowerAllSkills, while the gain patch scales the
 * factor passed to Skills.RaiseSkill by a per-skill multiplier read from an array built in
 * SkillGain.Initialize.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tweaks
{
    internal static class SkillDeathLoss
    {
        private static bool TryGetFactor(out float factor)
        {
            factor = 0f;

            if (!TweaksPlugin.CE_SkillDeathLoss_Enabled.Value)
                return false;

            float lossFraction = TweaksPlugin.CE_SkillDeathLoss_Factor.Value;
            if (float.IsNaN(lossFraction) || float.IsInfinity(lossFraction))
                return false;

            float worldRate = Game.m_skillReductionRate;
            if (float.IsNaN(worldRate) || float.IsInfinity(worldRate) || worldRate < 0f)
                worldRate = 1f;

            // The setting is clamped to 0..1 and scaled by the world's reduction rate; 0.5 with
            // rate 0.5 gives 0.25, and 1.5 with rate 1 gives 1.
            factor = Mathf.Clamp01(Mathf.Clamp01(lossFraction) * worldRate);
            return true;
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
        private static class Patch_Skills_LowerAllSkills
        {
            [HarmonyPriority(Priority.HigherThanNormal)]
            private static bool Prefix(ref float factor)
            {
                if (!TryGetFactor(out float replacementFactor))
                    return true;

                // A zero factor skips LowerAllSkills entirely, so nothing is lost.
                if (replacementFactor <= 0f)
                    return false;

                factor = replacementFactor;
                return true;
            }
        }
    }

    internal static class SkillGain
    {
        /// <summary>
        /// Builds an array indexed by enum value, sized to the largest key plus one; keys 1 and 5
        /// give length 6, with null gaps that read as multiplier 1. Until this runs the array is
        /// empty and every skill keeps multiplier 1.
        /// </summary>
        internal static void Initialize()
        {
            int size = 0;
            foreach (Skills.SkillType key in TweaksPlugin.CE_SkillGain.Keys)
                size = Math.Max(size, (int)key + 1);

            _multipliers = new ConfigEntry<float>[size];
            foreach (KeyValuePair<Skills.SkillType, ConfigEntry<float>> entry in TweaksPlugin.CE_SkillGain)
                _multipliers[(int)entry.Key] = entry.Value;
        }

        private static ConfigEntry<float>[] _multipliers = Array.Empty<ConfigEntry<float>>();

        private static float GetMultiplier(Skills.SkillType skill)
        {
            int index = (int)skill;
            if (index < 0 || index >= _multipliers.Length)
                return 1f;

            var entry = _multipliers[index];
            if (entry == null)
                return 1f;

            float value = entry.Value;
            // NaN or infinite settings mean 1 and negatives mean 0; a multiplier of 2 turns a
            // factor of 1.5 into 3.
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Max(0f, value);
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static class Patch_Skills_RaiseSkill
        {
            private static void Prefix(Skills.SkillType skillType, ref float factor)
            {
                factor *= GetMultiplier(skillType);
            }
        }
    }
}
