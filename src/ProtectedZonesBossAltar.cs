/*
 * Reports whether a point lies within the boss-altar radius of any loaded location whose prefab
 * name is in a fixed set. It uses its own enable and radius settings and the same horizontal
 * distance rule as ProtectedZoneObjects, and ProtectedZoneManager checks it before the object
 * zones so its messages take precedence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tweaks
{
    internal static class ProtectedZoneBossAltar
    {
        private const string BuildBlockedMessage = "$tweaks_bossaltar_build_blocked";
        private const string TerrainBlockedMessage = "$tweaks_bossaltar_terrain_blocked";
        private const int ClassificationCacheLimit = 512;

        /// <summary>
        /// Names are compared ordinally against the location's prefab name, so case and spelling
        /// must match exactly.
        /// </summary>
        private static readonly HashSet<string> BossLocationNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Eikthyrnir",
            "GDKing",
            "Bonemass",
            "Dragonqueen",
            "GoblinKing",
            "Mistlands_DvergrBossEntrance1",
            "FaderLocation",
            "DN_Bossroom",
        };

        private static readonly Dictionary<Location, bool> Classification = new Dictionary<Location, bool>();

        internal static bool IsBlocked(Vector3 point, float margin, out ProtectedZoneBlock block)
        {
            block = default;

            if (!TweaksPlugin.CE_BossAltarsProtection_Enabled.Value)
                return false;

            float radius = TweaksPlugin.CE_BossAltarsProtection_Radius.Value;
            if (radius <= 0f)
                return false;

            // With radius 30 and margin 2, a location up to 32 units away on the XZ plane blocks;
            // negative margins count as zero.
            float maxDistance = radius + Mathf.Max(0f, margin);
            foreach (Location location in Location.s_allLocations)
            {
                if (location == null || !IsBossAltar(location))
                    continue;
                if (Utils.DistanceXZ(location.transform.position, point) > maxDistance)
                    continue;

                block = new ProtectedZoneBlock(ProtectedZoneKind.BossAltar, BuildBlockedMessage, TerrainBlockedMessage);
                return true;
            }

            return false;
        }

        private static bool IsBossAltar(Location location)
        {
            if (Classification.TryGetValue(location, out bool cached))
                return cached;

            // When 512 entries are cached the whole table is cleared and rebuilt lazily on later
            // lookups.
            if (Classification.Count >= ClassificationCacheLimit)
                Classification.Clear();

            bool boss = BossLocationNames.Contains(Utils.GetPrefabName(location.gameObject));
            Classification[location] = boss;
            return boss;
        }
    }
}
