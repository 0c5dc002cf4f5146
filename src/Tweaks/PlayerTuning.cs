/*
 * Overrides player stats, the carry bonus of one status effect, the food eitr total and the
 * inventory close distance with configured values, and can write the game's values back. Apply
 * runs each stat section through ApplySection. On the first enabled pass, ApplySection records the
 * player's originals in Saved and writes the configured numbers. On a disabled or restoring pass,
 * it writes the originals back and forgets them. Players are tuned when they spawn and on
 * RefreshPlayers, and the belt effect when ObjectDB wakes and on RefreshPlayers. RestoreAll undoes
 * both and drops all recorded state, and a player's entry is dropped when that player is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Tweaks;

internal static class PlayerTuning
{
    /// <summary>
    /// The belt effect is looked up in ObjectDB by the stable hash of this name.
    /// </summary>
    private const string MegingjordEffect = "BeltStrength";

    // The values that each enabled section replaced, written back when the section is disabled.
    private sealed class Originals
    {
        internal float[]? Base, Eitr, Stamina, Reach;
    }

    private static readonly Dictionary<Player, Originals> Saved = new();
    private static SE_Stats? _megingjord;
    private static float[]? _megingjordOriginal;

    // The originals are recorded once, on the first application, so repeated changes never record tuned values.
    private static float[]? ApplySection(float[]? saved, bool enabled, float[] current, float[] configured, Action<float[]> write)
    {
        if (enabled)
        {
            // A second enabled pass keeps the first record: with health 25 and carry 300 tuned to
            // 100 and 600, saved stays [25, 300] though current now reads [100, 600].
            saved ??= current;
            write(configured);
            return saved;
        }
        // Disabling writes the record back and returns null, so enabling again records whatever
        // the game holds at that moment.
        if (saved != null) write(saved);
        return null;
    }

    private static void Apply(Player player, bool restore)
    {
        if (!Saved.TryGetValue(player, out Originals? saved)) Saved[player] = saved = new Originals();
        // Sections are independent: restore forces every section down the disabled path, while a
        // normal pass follows each section's own toggle.
        saved.Base = ApplySection(saved.Base, !restore && TweaksPlugin.CE_PlayerBase_Enabled.Value,
            new[] { player.m_baseHP, player.m_maxCarryWeight },
            new[] { TweaksPlugin.CE_PlayerBase_Health.Value, TweaksPlugin.CE_PlayerBase_CarryWeight.Value },
            v => (player.m_baseHP, player.m_maxCarryWeight) = (v[0], v[1]));
        saved.Eitr = ApplySection(saved.Eitr, !restore && TweaksPlugin.CE_Eitr_Enabled.Value,
            new[] { player.m_eiterRegen, player.m_eitrRegenDelay },
            new[] { TweaksPlugin.CE_Eitr_Regen.Value, TweaksPlugin.CE_Eitr_RegenDelay.Value },
            v => (player.m_eiterRegen, player.m_eitrRegenDelay) = (v[0], v[1]));
        saved.Stamina = ApplySection(saved.Stamina, !restore && TweaksPlugin.CE_Stamina_Enabled.Value,
            new[] { player.m_baseStamina, player.m_staminaRegen, player.m_staminaRegenDelay },
            new[] { TweaksPlugin.CE_Stamina_Base.Value, TweaksPlugin.CE_Stamina_Regen.Value, TweaksPlugin.CE_Stamina_RegenDelay.Value },
            v => (player.m_baseStamina, player.m_staminaRegen, player.m_staminaRegenDelay) = (v[0], v[1], v[2]));
        saved.Reach = ApplySection(saved.Reach, !restore && TweaksPlugin.CE_PlayerReach_Enabled.Value,
            new[] { player.m_maxPlaceDistance, player.m_maxInteractDistance },
            new[] { TweaksPlugin.CE_PlayerReach_BuildDistance.Value, TweaksPlugin.CE_PlayerReach_InteractDistance.Value },
            v => (player.m_maxPlaceDistance, player.m_maxInteractDistance) = (v[0], v[1]));
    }

    private static void ApplyMegingjord(bool restore)
    {
        if (!restore)
        {
            // ObjectDB is recreated with each world; a new effect starts without recorded originals.
            SE_Stats? effect = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(MegingjordEffect.GetStableHashCode()) as SE_Stats;
            // A different instance means a new ObjectDB, whose originals must be recorded afresh.
            // A failed lookup keeps the cached effect.
            if (effect != null && !ReferenceEquals(effect, _megingjord)) (_megingjord, _megingjordOriginal) = (effect, null);
        }
        SE_Stats? belt = _megingjord;
        if (belt == null) return;
        // The belt bonus shares the base-stats toggle, so disabling that section restores the belt
        // too.
        _megingjordOriginal = ApplySection(_megingjordOriginal, !restore && TweaksPlugin.CE_PlayerBase_Enabled.Value,
            new[] { belt.m_addMaxCarryWeight }, new[] { TweaksPlugin.CE_PlayerBase_MegingjordBonus.Value },
            v => belt.m_addMaxCarryWeight = v[0]);
    }

    internal static void RefreshPlayers()
    {
        foreach (Player player in Player.GetAllPlayers())
            if (player != null) Apply(player, false);
        ApplyMegingjord(false);
    }

    internal static void RestoreAll()
    {
        // Destroyed players compare equal to null in Unity and are skipped; their entries go with
        // the Clear below.
        foreach (Player player in Saved.Keys)
            if (player != null) Apply(player, true);
        Saved.Clear();
        ApplyMegingjord(true);
        _megingjord = null;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Patch_Player_OnSpawned
    {
        /// <summary>
        /// As a prefix, the tuned values are in place before the game's OnSpawned body runs.
        /// </summary>
        private static void Prefix(Player __instance) => Apply(__instance, false);
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Patch_Player_OnDestroy
    {
        private static void Postfix(Player __instance) => Saved.Remove(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Patch_ObjectDB_Awake
    {
        private static void Postfix() => ApplyMegingjord(false);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    private static class Patch_Player_GetTotalFoodValue
    {
        private static void Postfix(ref float eitr)
        {
            // A flat base is added after the foods are summed: foods giving 20 eitr and a base of
            // 50 yield 70.
            if (TweaksPlugin.CE_Eitr_Enabled.Value) eitr += TweaksPlugin.CE_Eitr_Base.Value;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class Patch_InventoryGui_Update
    {
        private static void Prefix(InventoryGui __instance, out float __state)
        {
            __state = __instance.m_autoCloseDistance;
            // Max never shrinks the game's distance: 4 with a reach of 8 gives 8, while 10 with 8
            // stays 10.
            if (TweaksPlugin.CE_PlayerReach_Enabled.Value)
                __instance.m_autoCloseDistance = Mathf.Max(__state, TweaksPlugin.CE_PlayerReach_InteractDistance.Value);
        }

        private static void Finalizer(InventoryGui __instance, float __state) => __instance.m_autoCloseDistance = __state;
    }
}
