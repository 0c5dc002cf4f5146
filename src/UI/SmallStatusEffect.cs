/*
 * Shrinks the HUD's status effect icons and their spacing while a config toggle is on. The spacing
 * is scaled only for the length of each UpdateStatusEffects call and restored by the finalizer.
 * The icon scale is set after the call and left in place.
 */
using HarmonyLib;
using UnityEngine;

namespace Tweaks
{
    internal static class SmallStatusEffect
    {
        private const float CompactScale = 0.7f;

        private static bool _compacted;

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static class Patch_Hud_UpdateStatusEffects
        {
            private static void Prefix(Hud __instance, out float __state)
            {
                __state = __instance.m_statusEffectSpacing;
                // A spacing of 46, for example, becomes 32.2 for this call only.
                if (TweaksPlugin.CE_SmallStatusEffect_Enabled.Value)
                    __instance.m_statusEffectSpacing = __state * CompactScale;
            }

            private static void Postfix(Hud __instance)
            {
                bool enabled = TweaksPlugin.CE_SmallStatusEffect_Enabled.Value;
                // The game's icons stay untouched unless the compact layout was used; switching it off restores them once.
                if (!enabled && !_compacted)
                    return;

                // After a disabled frame resets the icons to scale 1, _compacted is false and
                // later disabled frames skip the loop.
                _compacted = enabled;
                foreach (RectTransform icon in __instance.m_statusEffects)
                    if (icon != null)
                        icon.localScale = Vector3.one * (enabled ? CompactScale : 1f);
            }

            private static void Finalizer(Hud __instance, float __state)
            {
                __instance.m_statusEffectSpacing = __state;
            }
        }
    }
}
