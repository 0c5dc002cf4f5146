/*
 * Remaps the faction of characters that are neither players nor tamed, using a table that pairs
 * each original faction with a configured target. New characters are remapped in a Character Awake
 * postfix. Any change to these settings runs ApplyAll, which takes each live character's prefab
 * faction as the original, so remapping starts from the prefab value and not from an earlier
 * mapped value. When a creature becomes tamed, a mapped faction is set back to the prefab faction.
 * Until Initialize runs the table is empty, so Resolve returns its input.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tweaks;

internal static class FactionRemap
{
    /// <summary>
    /// Rows are checked in order; a faction with no row maps to itself.
    /// </summary>
    private static (Character.Faction original, ConfigEntry<Character.Faction> config)[] _mappings = Array.Empty<(Character.Faction, ConfigEntry<Character.Faction>)>();

    internal static void Initialize()
    {
        _mappings = new[]
        {
            (Character.Faction.AnimalsVeg, TweaksPlugin.CE_AllFaction_AnimalsVeg),
            (Character.Faction.ForestMonsters, TweaksPlugin.CE_AllFaction_ForestMonsters),
            (Character.Faction.Undead, TweaksPlugin.CE_AllFaction_Undead),
            (Character.Faction.Demon, TweaksPlugin.CE_AllFaction_Demon),
            (Character.Faction.MountainMonsters, TweaksPlugin.CE_AllFaction_MountainMonsters),
            (Character.Faction.SeaMonsters, TweaksPlugin.CE_AllFaction_SeaMonsters),
            (Character.Faction.PlainsMonsters, TweaksPlugin.CE_AllFaction_PlainsMonsters),
            (Character.Faction.Boss, TweaksPlugin.CE_AllFaction_Boss),
            (Character.Faction.MistlandsMonsters, TweaksPlugin.CE_AllFaction_MistlandsMonsters),
            (Character.Faction.DeepNorth, TweaksPlugin.CE_AllFaction_DeepNorth)
        };

        // The master switch is subscribed too, so turning remapping off runs ApplyAll, and Resolve
        // then gives back prefab factions.
        TweaksPlugin.CE_AllFaction_Enabled.SettingChanged += OnSettingChanged;
        foreach ((Character.Faction _, ConfigEntry<Character.Faction> config) in _mappings)
            config.SettingChanged += OnSettingChanged;
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    private static class Patch_Character_Awake
    {
        private static void Postfix(Character __instance)
        {
            if (!TweaksPlugin.CE_AllFaction_Enabled.Value || __instance == null) return;
            // Here the instance's current faction serves as the original, whereas ApplyAll uses
            // the prefab value.
            Apply(__instance, __instance.m_faction);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
    private static class Patch_Character_RPC_SetTamed
    {
        private static void Postfix(Character __instance)
        {
            if (!TweaksPlugin.CE_AllFaction_Enabled.Value || !__instance.IsTamed() ||
                !TryGetPrefabFaction(__instance, out Character.Faction faction)) return;
            // Restore only the disposable change. If the admin changed the faction while the creature was already tamed,
            // keep their new value for future rebuilds.
            if (__instance.m_faction == Resolve(faction)) __instance.m_faction = faction;
        }
    }

    private static void OnSettingChanged(object sender, EventArgs args) => ApplyAll();

    private static Character.Faction Resolve(Character.Faction original)
    {
        if (!TweaksPlugin.CE_AllFaction_Enabled.Value) return original;
        // The first matching row wins, also for duplicate rows.
        foreach ((Character.Faction candidate, ConfigEntry<Character.Faction> config) in _mappings)
            if (candidate == original) return config.Value;
        return original;
    }

    private static void Apply(Character character, Character.Faction original)
    {
        // Players and tamed creatures keep whatever faction they have, including during ApplyAll.
        if (character.IsPlayer() || character.IsTamed()) return;
        character.m_faction = Resolve(original);
    }

    private static bool TryGetPrefabFaction(Character character, out Character.Faction faction)
    {
        faction = default;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return false;
        // Returns false when there is no scene or no prefab with a Character under that name;
        // callers then leave the character unchanged.
        GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(character.gameObject));
        if (prefab == null || !prefab.TryGetComponent(out Character source)) return false;
        faction = source.m_faction;
        return true;
    }

    private static void ApplyAll()
    {
        // The prefab lookup preserves the original for every mutation.
        foreach (Character character in Character.GetAllCharacters())
            if (character != null && TryGetPrefabFaction(character, out Character.Faction faction)) Apply(character, faction);
    }
}
