/*
 * Pushes configured workbench values into crafting stations and their extensions. Build range and
 * player-base radius are applied when a station starts or when RefreshRanges runs, extension reach
 * is applied when an extension wakes, and the base radius is applied again after each due
 * extension scan. Roof and fire requirements are switched off only for the length of one
 * CheckUsable call. Opening a container at a usable station can also repair items in one pass and
 * play the repair effect once.
 */
using HarmonyLib;
using UnityEngine;

namespace Tweaks;

internal static class CraftingStations
{
    /// <summary>
    /// Sets the build range, the marker ring and every player-base effect area under the station,
    /// including inactive children because GetComponentsInChildren is passed true.
    /// </summary>
    private static void ApplyRanges(CraftingStation station)
    {
        station.m_rangeBuild = TweaksPlugin.CE_Workbench_BuildRadius.Value;
        // A due timer makes the next extension scan pick up the configured ranges at once.
        station.m_updateExtensionTimer = 2f;
        // The ring is resized only when a marker exists and carries a CircleProjector; otherwise
        // nothing visible changes.
        if (station.m_areaMarker != null && station.m_areaMarker.TryGetComponent(out CircleProjector marker))
            marker.m_radius = station.m_rangeBuild;
        foreach (EffectArea area in station.GetComponentsInChildren<EffectArea>(true)) ApplyBaseRadius(area);
    }

    private static void ApplyBaseRadius(EffectArea area)
    {
        // Areas without the PlayerBase flag are left alone, so other effect areas under a station
        // keep their own size.
        if (area == null || (area.m_type & EffectArea.Type.PlayerBase) == 0) return;
        float radius = TweaksPlugin.CE_Workbench_PlayerBaseRadius.Value;
        // Only sphere and capsule colliders take the radius; any other collider type is skipped.
        if (area.GetComponent<Collider>() is SphereCollider sphere) sphere.radius = radius;
        else if (area.GetComponent<Collider>() is CapsuleCollider capsule) capsule.radius = radius;
    }

    /// <summary>
    /// Reapplies the current config to every live extension and station, skipping null entries
    /// still held in the static lists.
    /// </summary>
    internal static void RefreshRanges()
    {
        foreach (StationExtension extension in StationExtension.m_allExtensions)
            if (extension != null) extension.m_maxStationDistance = TweaksPlugin.CE_Workbench_ExtensionRadius.Value;
        foreach (CraftingStation station in CraftingStation.m_allStations)
            if (station != null) ApplyRanges(station);
    }

    [HarmonyPatch(typeof(CraftingStation), "Start")]
    private static class Patch_CraftingStation_Start
    {
        /// <summary>
        /// As a prefix, it puts the configured values in place before the station's own Start logic
        /// runs.
        /// </summary>
        private static void Prefix(CraftingStation __instance) => ApplyRanges(__instance);
    }

    [HarmonyPatch(typeof(StationExtension), "Awake")]
    private static class Patch_StationExtension_Awake
    {
        private static void Prefix(StationExtension __instance) => __instance.m_maxStationDistance = TweaksPlugin.CE_Workbench_ExtensionRadius.Value;
    }

    [HarmonyPatch(typeof(CraftingStation), "GetExtensions")]
    private static class Patch_CraftingStation_GetExtensions
    {
        private static void Prefix(CraftingStation __instance, out bool __state)
        {
            // The refresh timer is reset only after the native scan, so read the due state before invoking the method.
            __state = __instance.m_updateExtensionTimer >= 2f;
        }

        private static void Postfix(CraftingStation __instance, bool __state)
        {
            // Apply the configured base radius after the native scan has refreshed the player-base effect area.
            if (__state && __instance.m_effectAreaCollider != null)
                ApplyBaseRadius(__instance.m_effectAreaCollider.GetComponent<EffectArea>());
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
    private static class Patch_CraftingStation_CheckUsable
    {
        /// <summary>
        /// Saves the station's own flags in __state so the finalizer can restore them after the
        /// check.
        /// </summary>
        private static void Prefix(CraftingStation __instance, out (bool roof, bool fire) __state)
        {
            __state = (__instance.m_craftRequireRoof, __instance.m_craftRequireFire);
            if (TweaksPlugin.CE_Workbench_IgnoreRoof.Value) __instance.m_craftRequireRoof = false;
            if (TweaksPlugin.CE_Workbench_IgnoreFire.Value) __instance.m_craftRequireFire = false;
        }

        /// <summary>
        /// A finalizer runs even when CheckUsable throws, so the temporary false values never stay
        /// on the station.
        /// </summary>
        private static void Finalizer(CraftingStation __instance, (bool roof, bool fire) __state)
        {
            __instance.m_craftRequireRoof = __state.roof;
            __instance.m_craftRequireFire = __state.fire;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show", typeof(Container), typeof(int))]
    private static class Patch_InventoryGui_Show
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (!TweaksPlugin.CE_Workbench_AutoRepair.Value || Player.m_localPlayer == null) return;
            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            // The usability check here also sees the roof and fire overrides from the patch above.
            if (station == null || !station.CheckUsable(Player.m_localPlayer, false)) return;
            EffectList original = station.m_repairItemDoneEffects;
            int repaired = 0;
            try
            {
                // Silence the per-item effects and play them once after the whole pass.
                station.m_repairItemDoneEffects = new EffectList();
                int itemCount = Player.m_localPlayer.GetInventory().NrOfItems();
                // The loop is capped by the item count; for example, with 12 items it stops after
                // 12 repairs even if HaveRepairableItems stays true.
                while (repaired < itemCount && __instance.HaveRepairableItems())
                {
                    __instance.RepairOneItem();
                    repaired++;
                }
            }
            finally
            {
                // Restored in finally so an exception during the pass cannot leave the station
                // with the empty effect list.
                station.m_repairItemDoneEffects = original;
            }
            // Plays the saved effects once at the station, and only if at least one repair ran.
            if (repaired > 0) original.Create(station.transform.position, Quaternion.identity);
        }
    }
}
