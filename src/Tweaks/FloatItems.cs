/*
 * Adds a Floating component to item drops as they wake while the feature is on. IsValidTarget
 * skips objects that already float or are build pieces, and those without a Rigidbody, a network
 * view or any collider.
 */
using HarmonyLib;
using UnityEngine;

namespace Tweaks;

internal static class FloatItems
{
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class Patch_ItemDrop_Awake
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (!TweaksPlugin.CE_FloatItems_Enabled.Value || __instance == null) return;
            if (IsValidTarget(__instance))
                __instance.gameObject.AddComponent<Floating>();
        }
    }

    private static bool IsValidTarget(ItemDrop itemDrop)
    {
        GameObject gameObject = itemDrop.gameObject;
        // Every check must pass; for example, a drop without a Rigidbody is left as it is.
        return gameObject.GetComponent<Floating>() == null && gameObject.GetComponent<Piece>() == null &&
               gameObject.GetComponent<WearNTear>() == null &&
               gameObject.GetComponent<Rigidbody>() != null && gameObject.GetComponent<ZNetView>() != null &&
               gameObject.GetComponentInChildren<Collider>() != null;
    }
}
