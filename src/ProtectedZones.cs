/*
 * Holds the shared block result and the Harmony patches that enforce protected zones around boss
 * altars and configured objects. TryGetBlock is the single check: admin bypass disables it, then
 * the boss-altar test runs before the object test and the first hit supplies the messages.
 * Placement patches mark the local player's ghost invalid and cancel TryPlacePiece, the attack
 * patch stops terrain-changing spawns near a zone, and the ZNetView patches keep the tracked
 * object set current.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tweaks
{
    internal enum ProtectedZoneKind
    {
        BossAltar,
        Object
    }

    /// <summary>
    /// Carries which kind of zone matched and the localization tokens to show for a blocked build
    /// or a blocked terrain change.
    /// </summary>
    internal readonly struct ProtectedZoneBlock
    {
        internal readonly ProtectedZoneKind Kind;
        internal readonly string BuildMessage;
        internal readonly string TerrainMessage;

        internal ProtectedZoneBlock(ProtectedZoneKind kind, string buildMessage, string terrainMessage)
        {
            Kind = kind;
            BuildMessage = buildMessage;
            TerrainMessage = terrainMessage;
        }
    }

    internal static class ProtectedZoneManager
    {
        private const string CloneSuffix = "(Clone)";

        internal static bool TryGetBlock(Vector3 point, float margin, out ProtectedZoneBlock block)
        {
            block = default;

            if (TweaksPlugin.IsAdminBypassActive())
                return false;

            // The short-circuit keeps the altar's block when both apply; when the altar test
            // fails, the object test overwrites block.
            return ProtectedZoneBossAltar.IsBlocked(point, margin, out block)
                || ProtectedZoneObjects.IsBlocked(point, margin, out block);
        }

        /// <summary>
        /// Strips a trailing "(Clone)" and any whitespace before it, so "Rock (Clone)" becomes
        /// "Rock"; null or empty gives an empty string.
        /// </summary>
        internal static string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            return name.EndsWith(CloneSuffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - CloneSuffix.Length).TrimEnd()
                : name;
        }

        /// <summary>
        /// Replaces target's contents with the comma-separated names in raw, trimmed and
        /// normalized, dropping blanks; " a, b(Clone) ,," yields a and b, and duplicates collapse
        /// in the set.
        /// </summary>
        internal static void ParseNames(HashSet<string> target, string raw)
        {
            target.Clear();
            if (string.IsNullOrWhiteSpace(raw))
                return;

            foreach (string item in raw.Split(','))
            {
                string normalized = Normalize(item.Trim());
                if (normalized.Length > 0)
                    target.Add(normalized);
            }
        }

        /// <summary>
        /// A TerrainOp found on the object or its children takes precedence over a TerrainModifier;
        /// objects with neither report no terrain radius.
        /// </summary>
        private static bool TryGetTerrainRadius(GameObject go, out float radius)
        {
            var op = go.GetComponentInChildren<TerrainOp>();
            if (op != null)
            {
                radius = op.GetRadius();
                return true;
            }

            var modifier = go.GetComponentInChildren<TerrainModifier>();
            if (modifier != null)
            {
                radius = modifier.GetRadius();
                return true;
            }

            radius = 0f;
            return false;
        }

        private static GameObject _marginGhost;
        private static float _marginGhostRadius;

        /// <summary>
        /// The component search runs only when a different ghost object is passed, so repeated
        /// calls for the same ghost reuse the stored radius.
        /// </summary>
        private static float GetGhostMargin(GameObject ghost)
        {
            if (!ReferenceEquals(ghost, _marginGhost))
            {
                _marginGhost = ghost;
                _marginGhostRadius = TryGetTerrainRadius(ghost, out float radius) ? radius : 0f;
            }

            return _marginGhostRadius;
        }

        private static bool TryGetGhostBlock(Player player, out ProtectedZoneBlock block)
        {
            block = default;

            GameObject ghost = player.m_placementGhost;
            if (ghost == null || !ghost.activeSelf)
                return false;

            // The ghost's terrain radius is added to the zone radius, so a piece with a terrain
            // radius of 3 is blocked up to 3 units further out than one without.
            return TryGetBlock(ghost.transform.position, GetGhostMargin(ghost), out block);
        }

        private static void Show(string message)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, message);
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
        private static class Patch_ZNetView_Awake
        {
            private static void Postfix(ZNetView __instance)
            {
                ProtectedZoneObjects.RegisterView(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.OnDestroy))]
        private static class Patch_ZNetView_OnDestroy
        {
            private static void Prefix(ZNetView __instance)
            {
                ProtectedZoneObjects.UnregisterView(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class Patch_Player_UpdatePlacementGhost
        {
            private static void Postfix(Player __instance)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                    return;
                // Only a status the game already judged Valid is overridden, leaving other failure
                // states and their messages in place.
                if (__instance.m_placementStatus != Player.PlacementStatus.Valid)
                    return;
                if (!TryGetGhostBlock(__instance, out _))
                    return;

                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Patch_Player_TryPlacePiece
        {
            /// <summary>
            /// High priority runs this ahead of normal prefixes; returning false skips the original
            /// and reports no placement through __result.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                    return true;
                if (!TryGetGhostBlock(__instance, out ProtectedZoneBlock block))
                    return true;

                Show(block.BuildMessage);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
        private static class Patch_Attack_SpawnOnHitTerrain
        {
            private static bool Prefix(Vector3 hitPoint, GameObject prefab, Character character, ref GameObject __result)
            {
                // Only player-caused spawns of prefabs with a terrain component are checked, using
                // that terrain radius as the margin.
                if (prefab == null || !(character is Player player))
                    return true;
                if (!TryGetTerrainRadius(prefab, out float radius))
                    return true;
                if (!TryGetBlock(hitPoint, radius, out ProtectedZoneBlock block))
                    return true;

                // Spawns by any Player instance are blocked, but only the local player sees the
                // message.
                if (ReferenceEquals(player, Player.m_localPlayer))
                    Show(block.TerrainMessage);
                __result = null;
                return false;
            }
        }
    }
}
