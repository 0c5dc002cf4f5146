/*
 * Keeps the local player's public reference position switched on while the setting is enabled and
 * admin bypass is off. Initialize must run to hook setting changes; spawning reapplies it, and a
 * prefix rewrites any later SetPublicReferencePosition argument to true.
 */
using HarmonyLib;
using UnityEngine;

namespace Tweaks
{
    internal static class ForcePlayerPins
    {
        internal static void Initialize()
        {
            TweaksPlugin.CE_ForcePlayerPins_Enabled.SettingChanged += (_, _) => Apply();
        }

        private static bool IsForced()
            => TweaksPlugin.CE_ForcePlayerPins_Enabled.Value && !TweaksPlugin.IsAdminBypassActive();

        private static void Apply()
        {
            if (!IsForced() || Player.m_localPlayer == null || ZNet.instance == null)
                return;

            ZNet.instance.SetPublicReferencePosition(true);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Patch_Player_OnSpawned
        {
            private static void Postfix()
            {
                Apply();
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetPublicReferencePosition))]
        private static class Patch_ZNet_SetPublicReferencePosition
        {
            /// <summary>
            /// Turning the setting off does not send false back; later calls simply pass their own
            /// argument through again.
            /// </summary>
            private static void Prefix(ref bool pub)
            {
                if (IsForced())
                    pub = true;
            }
        }
    }
}
