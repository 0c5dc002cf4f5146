/*
 * Decides whether a point lies near a configured named location or near a live networked object
 * whose prefab name is configured. Location names are checked against every loaded Location
 * through a per-location cache, while objects are tracked in ActiveViews, filled by RegisterView
 * and UnregisterView from the ZNetView Awake and OnDestroy patches and rebuilt by RefreshViews.
 * Initialize must run first so both lists are parsed and reparsed on setting changes;
 * ProtectedZoneManager.TryGetBlock calls IsBlocked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tweaks
{
    internal static class ProtectedZoneObjects
    {
        private const string BuildBlockedMessage = "$tweaks_protectedareaobjects_build_blocked";
        private const string TerrainBlockedMessage = "$tweaks_protectedareaobjects_terrain_blocked";
        /// <summary>
        /// Once the cache reaches this many entries it is emptied whole and refilled lazily, rather
        /// than evicting single entries.
        /// </summary>
        private const int ClassificationCacheLimit = 512;

        private static readonly HashSet<string> LocationNames = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> ViewNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Config names are stored as stable hashes because ZDO.GetPrefab returns an int that is
        /// compared against them.
        /// </summary>
        private static readonly HashSet<int> ViewPrefabHashes = new HashSet<int>();
        private static readonly Dictionary<Location, bool> LocationClassification = new Dictionary<Location, bool>();
        private static readonly HashSet<ZNetView> ActiveViews = new HashSet<ZNetView>();

        internal static void Initialize()
        {
            TweaksPlugin.CE_ProtectedAreaObjects_Locations.SettingChanged += (_, _) => RefreshLocations();
            TweaksPlugin.CE_ProtectedAreaObjects_Vegetations.SettingChanged += (_, _) => RefreshViews();
            RefreshLocations();
            RefreshViews();
        }

        internal static void RegisterView(ZNetView view)
        {
            // With no configured object names nothing is tracked; a null ZDO also leaves the view
            // untracked, and adding the same view twice has no effect.
            if (ViewPrefabHashes.Count == 0 || view == null)
                return;

            ZDO zdo = view.GetZDO();
            if (zdo != null && ViewPrefabHashes.Contains(zdo.GetPrefab()))
                ActiveViews.Add(view);
        }

        internal static void UnregisterView(ZNetView view)
        {
            if (ActiveViews.Count > 0 && view != null)
                ActiveViews.Remove(view);
        }

        internal static bool IsBlocked(Vector3 point, float margin, out ProtectedZoneBlock block)
        {
            block = default;

            if (!TweaksPlugin.CE_ProtectedAreaObjects_Enabled.Value)
                return false;
            if (LocationNames.Count == 0 && ActiveViews.Count == 0)
                return false;

            float radius = TweaksPlugin.CE_ProtectedAreaObjects_Radius.Value;
            if (radius <= 0f)
                return false;

            // Negative margins count as zero; with radius 20 and margin 4, anything within 24
            // units horizontally is blocked, whatever the height difference.
            float maxDistance = radius + Mathf.Max(0f, margin);

            if (LocationNames.Count > 0)
            {
                foreach (Location location in Location.s_allLocations)
                {
                    if (location != null
                        && IsProtectedLocation(location)
                        && Utils.DistanceXZ(location.transform.position, point) <= maxDistance)
                    {
                        return CreateBlock(out block);
                    }
                }
            }

            foreach (ZNetView view in ActiveViews)
            {
                // Destroyed views compare equal to null in Unity and are skipped until OnDestroy
                // removes them.
                if (view != null && Utils.DistanceXZ(view.transform.position, point) <= maxDistance)
                    return CreateBlock(out block);
            }

            return false;
        }

        private static bool IsProtectedLocation(Location location)
        {
            if (LocationClassification.TryGetValue(location, out bool protectedLocation))
                return protectedLocation;

            if (LocationClassification.Count >= ClassificationCacheLimit)
                LocationClassification.Clear();

            // Matching uses the location's prefab name with ordinal, case-sensitive comparison.
            protectedLocation = LocationNames.Contains(Utils.GetPrefabName(location.gameObject));
            LocationClassification[location] = protectedLocation;
            return protectedLocation;
        }

        private static bool CreateBlock(out ProtectedZoneBlock block)
        {
            block = new ProtectedZoneBlock(ProtectedZoneKind.Object, BuildBlockedMessage, TerrainBlockedMessage);
            return true;
        }

        private static void RefreshLocations()
        {
            ProtectedZoneManager.ParseNames(LocationNames, TweaksPlugin.CE_ProtectedAreaObjects_Locations.Value);
            // Cached results depend on the name list, so they are dropped whenever it changes.
            LocationClassification.Clear();
        }

        private static void RefreshViews()
        {
            ProtectedZoneManager.ParseNames(ViewNames, TweaksPlugin.CE_ProtectedAreaObjects_Vegetations.Value);
            ViewPrefabHashes.Clear();
            foreach (string name in ViewNames)
                ViewPrefabHashes.Add(StringExtensionMethods.GetStableHashCode(name));

            // Views already alive in the scene never pass through Awake again, so the set is
            // rebuilt by scanning all current ZNetViews.
            ActiveViews.Clear();
            if (ViewPrefabHashes.Count == 0)
                return;

            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                RegisterView(view);
        }
    }
}
