using HarmonyLib;

namespace Tweaks;

internal static class AutoPickupRange
{
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    private static class Patch_Player_AutoPickup
    {
        // The range is read at each pickup, so a changed setting applies at once.
        private static void Prefix(Player __instance, out float __state)
        {
            __state = __instance.m_autoPickupRange;
            __instance.m_autoPickupRange = TweaksPlugin.CE_AutoPickupRange.Value;
        }

        private static void Finalizer(Player __instance, float __state) => __instance.m_autoPickupRange = __state;
    }
}
