/*
 * Shows a clock at the top centre of the game HUD, kept up to date by a Harmony postfix on
 * Hud.Update. While the setting is on and both EnvMan and ZNet have an instance, the postfix
 * builds the clock the first time it is missing, then refreshes it every frame from the current
 * config values, so a changed setting shows on the next frame. Otherwise it destroys the clock.
 * Create and Refresh share the static root, text and icon fields, so Create must run first.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Tweaks
{
    internal static class ClockHud
    {
        private const string DaySpriteName = "clock_day";
        private const string NightSpriteName = "clock_night";

        private static GameObject _root;
        private static Text _text;
        private static Image _icon;
        private static Sprite _daySprite;
        private static Sprite _nightSprite;

        private static void Create(Hud hud)
        {
            _root = new GameObject("TweaksClock", typeof(RectTransform));
            var rect = (RectTransform)_root.transform;
            rect.SetParent(hud.m_rootObject.transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -10f);
            _icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _icon.transform.SetParent(rect, false);
            _text = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            _text.transform.SetParent(rect, false);
        }

        private static void Refresh(EnvMan environment)
        {
            var parts = new List<string>();
            if (TweaksPlugin.CE_ClockHud_ShowDay.Value)
                parts.Add($"Day {environment.GetCurrentDay()}");
            if (TweaksPlugin.CE_ClockHud_ShowGameTime.Value)
                parts.Add(TimeSpan.FromHours(environment.GetDayFraction() * 24f).ToString(@"hh\:mm"));
            if (TweaksPlugin.CE_ClockHud_ShowRealTime.Value)
                parts.Add(DateTime.Now.ToString("HH:mm"));
            // With every part switched off the text is an empty string, while the icon may still
            // show.
            _text.text = string.Join("  ", parts);
            _text.fontSize = TweaksPlugin.CE_ClockHud_FontSize.Value;

            bool showIcon = TweaksPlugin.CE_ClockHud_ShowIcon.Value;
            // The icon size also sets how far the text moves down: with the icon on and a size of
            // 32, the text sits at y = -32, under the icon.
            float size = TweaksPlugin.CE_ClockHud_IconSize.Value;
            _icon.gameObject.SetActive(showIcon);
            // The icon sits above the text.
            _text.rectTransform.anchoredPosition = new Vector2(0f, showIcon ? -size : 0f);
            if (!showIcon)
                return;

            _icon.sprite = environment.IsNight()
                ? _nightSprite ??= AssetLoader.GetSprite(NightSpriteName)
                : _daySprite ??= AssetLoader.GetSprite(DaySpriteName);
            _icon.rectTransform.sizeDelta = new Vector2(size, size);
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        private static class Patch_Hud_Update
        {
            private static void Postfix(Hud __instance)
            {
                EnvMan environment = EnvMan.instance;
                if (!TweaksPlugin.CE_ClockHud_Enabled.Value || environment == null || ZNet.instance == null)
                {
                    if (_root != null)
                        UnityEngine.Object.Destroy(_root);
                    // With the field null, the next enabled frame calls Create again, which also
                    // replaces the text and icon fields.
                    _root = null;
                    return;
                }

                if (_root == null)
                    Create(__instance);
                Refresh(environment);
            }
        }
    }
}
