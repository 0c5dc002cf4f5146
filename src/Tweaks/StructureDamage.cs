/*
 * Shields player-placed building pieces, but not boats or carts, from configured damage sources.
 * Hits with an attacker are scaled or dropped in the RPC_Damage prefix according to the kind of
 * attacker. Hits of chosen types with no attacker are blocked through ShouldBlockHit, which
 * StructureWear's ApplyDamage patch calls. During UpdateWear a prefix records the piece in static
 * fields, the transpiled snow read and the IsWet postfix consult that state, and a finalizer
 * restores the previous values even when an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Tweaks;

internal static class StructureDamage
{
    /// <summary>
    /// The prefix saves and the finalizer restores the previous values, so a nested UpdateWear call
    /// hands the outer piece's state back when it ends.
    /// </summary>
    private static WearNTear? _updatingPiece;
    private static bool _protectWear;

    /// <summary>
    /// Protection needs the master switch and a Piece placed by a player, with no Ship or Vagon
    /// found above or below.
    /// </summary>
    private static bool IsProtectedBuilding(WearNTear piece) =>
        TweaksPlugin.CE_StructuresDamage_Enabled.Value && piece.m_piece != null && piece.m_piece.IsPlacedByPlayer() &&
        !StructureWear.IsBoat(piece) && !StructureWear.IsCart(piece);

    internal static bool ShouldBlockHit(WearNTear piece, HitData? hit)
    {
        // Hits with an attacker are handled by the damage RPC.
        if (hit == null || !IsProtectedBuilding(piece) || hit.HaveAttacker()) return false;
        // Hit types not listed below are never blocked here.
        switch (hit.m_hitType)
        {
            case HitData.HitType.Tree:
                return TweaksPlugin.CE_StructuresDamage_PreventTreeDamage.Value;
            case (HitData.HitType)22:
                return TweaksPlugin.CE_StructuresDamage_PreventAshlandsDamage.Value;
            case HitData.HitType.Impact:
            case HitData.HitType.Cart:
            case HitData.HitType.Turret:
            case HitData.HitType.Boat:
            case HitData.HitType.Stalagtite:
            case HitData.HitType.Catapult:
            case (HitData.HitType)24:
                return TweaksPlugin.CE_StructuresDamage_PreventImpactDamage.Value;
            default:
                return false;
        }
    }

    private static float GetAttackReduction(HitData hit)
    {
        // Player status comes from the live Character when one is found, otherwise from a nonzero
        // player ID in the attacker's ZDO.
        Character attacker = hit.GetAttacker();
        ZDO? attackerZdo = hit.HaveAttacker() ? ZDOMan.instance?.GetZDO(hit.m_attacker) : null;
        bool isPlayer = attacker != null ? attacker.IsPlayer() : attackerZdo != null && attackerZdo.GetLong(ZDOVars.s_playerID, 0L) != 0L;
        if (isPlayer)
            return TweaksPlugin.CE_StructuresDamage_PreventPlayerDamage.Value ? TweaksPlugin.CE_StructuresDamage_PlayerReduction.Value : 0f;
        // An attacker with neither a Character nor a ZDO gets no reduction.
        if (attacker == null && attackerZdo == null) return 0f;
        // The ZDO's tamed flag is preferred over the live Character when both exist.
        bool isTamed = attackerZdo != null ? attackerZdo.GetBool(ZDOVars.s_tamed, false) : attacker.IsTamed();
        if (isTamed)
            return TweaksPlugin.CE_StructuresDamage_PreventTamedDamage.Value ? TweaksPlugin.CE_StructuresDamage_TamedReduction.Value : 0f;
        return TweaksPlugin.CE_StructuresDamage_PreventCreatureDamage.Value ? TweaksPlugin.CE_StructuresDamage_CreatureReduction.Value : 0f;
    }

    private static float FilterSnowDamage(float damage) =>
        _protectWear && TweaksPlugin.CE_StructuresDamage_PreventSnowDamage.Value ? 0f : damage;

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    private static class Patch_WearNTear_RPC_Damage
    {
        private static bool Prefix(WearNTear __instance, ref HitData hit)
        {
            // Invalid or non-owned network views and unprotected pieces run the original
            // unchanged.
            if (!__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() ||
                !IsProtectedBuilding(__instance)) return true;
            // The reduction is a percentage; for example, 40 scales every damage type by 0.6, and
            // 100 or more drops the hit.
            float attackReduction = Mathf.Clamp(GetAttackReduction(hit), 0f, 100f);
            if (attackReduction >= 100f) return false;
            // Fire is cleared only from hits that have no attacker and carry fire damage.
            bool ignoreFire = TweaksPlugin.CE_StructuresDamage_PreventFireDamage.Value &&
                              !hit.HaveAttacker() && hit.m_damage.m_fire > 0f;
            if (attackReduction <= 0f && !ignoreFire) return true;
            // The changes below are made on the result of Clone, which replaces hit for the
            // original method.
            hit = hit.Clone();
            if (attackReduction > 0f)
                hit.m_damage.Modify(1f - attackReduction / 100f);
            if (ignoreFire) hit.m_damage.m_fire = 0f;
            // Suppress an RPC whose damage was removed entirely.
            return hit.GetTotalDamage() > 0f;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    private static class Patch_WearNTear_UpdateWear
    {
        private static void Prefix(WearNTear __instance, out (WearNTear piece, bool protectWear, bool immune) __state)
        {
            __state = (_updatingPiece, _protectWear, __instance.m_ashDamageImmune);
            _updatingPiece = __instance;
            // This flag also governs snow, rain and water protection for the rest of this update.
            _protectWear = IsProtectedBuilding(__instance);
            if (_protectWear && TweaksPlugin.CE_StructuresDamage_PreventAshlandsDamage.Value)
                __instance.m_ashDamageImmune = true;
        }

        private static void Finalizer(WearNTear __instance, (WearNTear piece, bool protectWear, bool immune) __state)
        {
            _updatingPiece = __state.piece;
            _protectWear = __state.protectWear;
            __instance.m_ashDamageImmune = __state.immune;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                // Finds the first load of Game.m_snowDamage and inserts FilterSnowDamage right
                // after it, so the loaded value becomes 0 when protection applies.
                if (code[i].opcode == OpCodes.Ldfld &&
                    code[i].operand is FieldInfo field && field.DeclaringType == typeof(Game) &&
                    field.Name == "m_snowDamage")
                {
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call,
                        new Func<float, float>(FilterSnowDamage).Method));
                    return code;
                }
            }
            // Without that field load the method is returned unchanged and only the warning shows.
            TweaksPlugin.Log.LogWarning("StructuresDamage: native snow damage field was not found; snow protection was not applied.");
            return code;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "IsWet")]
    private static class Patch_WearNTear_IsWet
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            // Changes the result only for the piece currently in UpdateWear and only when it was
            // wet; any other IsWet call keeps the original result.
            if (!ReferenceEquals(__instance, _updatingPiece) || !__result) return;
            bool rainProtected = _protectWear && TweaksPlugin.CE_StructuresDamage_PreventRainDamage.Value;
            bool waterProtected = _protectWear && TweaksPlugin.CE_StructuresDamage_PreventWaterDamage.Value;
            bool boatProtected = TweaksPlugin.CE_Vehicles_PreventBoatWaterDamage.Value;
            bool cartProtected = TweaksPlugin.CE_Vehicles_PreventCartWaterDamage.Value;
            if (!rainProtected && !waterProtected && !boatProtected && !cartProtected) return;
            bool boat = StructureWear.IsBoat(__instance);
            bool cart = !boat && StructureWear.IsCart(__instance);
            // Boats and carts ignore the rain setting and use their own water setting instead, and
            // the boat setting wins if both components exist.
            if (boat || cart)
            {
                rainProtected = false;
                waterProtected = boat ? boatProtected : cartProtected;
            }
            // Example: a protected house in rain with rain protection on and not under water gives
            // false.
            __result = (__instance.m_rainWet && !rainProtected) || (!waterProtected && __instance.IsUnderWater());
        }
    }
}
