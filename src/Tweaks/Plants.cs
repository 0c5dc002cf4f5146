using HarmonyLib;

namespace Tweaks;

internal static class Plants
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class Patch_Player_UpdatePlacementGhost
    {
        private static void Prefix(Player __instance, out (Piece? piece, Heightmap.Biome biome) __state)
        {
            __state = default;
            if (!TweaksPlugin.CE_Plants_IgnoreBiome.Value || __instance.m_placementGhost == null) return;
            Piece piece = __instance.m_placementGhost.GetComponent<Piece>();
            if (piece == null || piece.GetComponent<Plant>() == null) return;
            // A plant piece is placed as if it had no biome restriction; the other placement checks still run.
            __state = (piece, piece.m_onlyInBiome);
            piece.m_onlyInBiome = Heightmap.Biome.None;
        }

        private static void Finalizer((Piece? piece, Heightmap.Biome biome) __state)
        {
            if (__state.piece != null) __state.piece.m_onlyInBiome = __state.biome;
        }
    }

    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    private static class Patch_Plant_UpdateHealth
    {
        private static void Prefix(Plant __instance, out Heightmap.Biome __state)
        {
            __state = __instance.m_biome;
            // The plant's own biome counts as suitable, so only the other growth checks can stop it.
            if (TweaksPlugin.CE_Plants_IgnoreBiome.Value)
                __instance.m_biome |= Heightmap.FindBiome(__instance.transform.position);
        }

        private static void Finalizer(Plant __instance, Heightmap.Biome __state) => __instance.m_biome = __state;
    }
}
