/*
 * Adjusts support and damage for placed pieces and vehicles. Support checks can be forced to pass,
 * and per-material support loss can be reduced by a configured percent or removed. The ApplyDamage
 * prefix combines StructureDamage.ShouldBlockHit with the boat and cart settings to decide whether
 * a hit is skipped. A Ship prefix raises the water-impact threshold only for the length of
 * UpdateWaterForce. IsBoat and IsCart look for a Ship or Vagon both above and below the piece.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tweaks;

internal static class StructureWear
{
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    private static class Patch_WearNTear_HaveSupport
    {
        private static void Postfix(ref bool __result)
        {
            if (TweaksPlugin.CE_Structures_Enabled.Value && TweaksPlugin.CE_Structures_IgnoreSupport.Value)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
    private static class Patch_WearNTear_GetMaterialProperties
    {
        private static void Postfix(WearNTear __instance, ref float horizontalLoss, ref float verticalLoss)
        {
            if (!TweaksPlugin.CE_Structures_Enabled.Value) return;
            // Disabling support loss is a strict superset of percentage settings; all native material losses become zero.
            if (TweaksPlugin.CE_Structures_IgnoreSupport.Value)
            {
                horizontalLoss = verticalLoss = 0f;
                return;
            }
            // Materials with no entry keep their native losses.
            if (!TweaksPlugin.CE_StructureSupportLoss.TryGetValue(__instance.m_materialType, out ConfigEntry<float> config)) return;
            // The percent is clamped to 0–100; for example, 25 scales both losses by 0.75, and 150
            // sets them to zero.
            float multiplier = 1f - Mathf.Clamp01(config.Value / 100f);
            horizontalLoss *= multiplier;
            verticalLoss *= multiplier;
        }
    }

    internal static bool IsBoat(WearNTear piece) =>
        piece.GetComponentInParent<Ship>() != null || piece.GetComponentInChildren<Ship>() != null;

    internal static bool IsCart(WearNTear piece) =>
        piece.GetComponentInParent<Vagon>() != null || piece.GetComponentInChildren<Vagon>() != null;

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage", typeof(float), typeof(HitData))]
    private static class Patch_WearNTear_ApplyDamage
    {
        private static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
        {
            bool blockStructureHit = StructureDamage.ShouldBlockHit(__instance, hitData);
            bool boatsProtected = TweaksPlugin.CE_Vehicles_PreventBoatDamage.Value;
            bool cartsProtected = TweaksPlugin.CE_Vehicles_PreventCartDamage.Value;
            if (!blockStructureHit && !boatsProtected && !cartsProtected) return true;
            // The Ship and Vagon searches run only when a setting could use their result.
            bool boat = (boatsProtected || blockStructureHit) && IsBoat(__instance);
            bool cart = !boat && (cartsProtected || blockStructureHit) && IsCart(__instance);
            // A boat follows only the boat setting and a cart only the cart setting; for example,
            // a cart hit with cart protection on is skipped whatever ShouldBlockHit returns.
            bool blockHit = boat ? boatsProtected : cart ? cartsProtected : blockStructureHit;
            if (!blockHit) return true;
            // The skipped method reports false as its result.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
    private static class Patch_Ship_UpdateWaterForce
    {
        private static void Prefix(Ship __instance, out float __state)
        {
            __state = __instance.m_minWaterImpactForce;
            if (!TweaksPlugin.CE_Vehicles_PreventBoatDamage.Value && !TweaksPlugin.CE_Vehicles_PreventBoatWaterDamage.Value)
                return;
            // A positive-infinity threshold disables native water-impact damage while allowing the vanilla upward force to continue.
            __instance.m_minWaterImpactForce = float.PositiveInfinity;
        }

        /// <summary>
        /// The finalizer puts the saved threshold back even if UpdateWaterForce throws.
        /// </summary>
        private static void Finalizer(Ship __instance, float __state) => __instance.m_minWaterImpactForce = __state;
    }
}
