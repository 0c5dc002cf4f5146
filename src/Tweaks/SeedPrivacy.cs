/*
 * Blocks the printseeds console command unless the admin bypass applies, and masks the world name
 * in PlayFab lobby data while a lobby is created. Each part needs both the master switch and its
 * own setting.
 */
using System;
using HarmonyLib;

namespace Tweaks;

internal static class SeedPrivacy
{
    [HarmonyPatch(typeof(Terminal.ConsoleCommand), "RunAction")]
    private static class Patch_ConsoleCommand_RunAction
    {
        /// <summary>
        /// Returning false skips the original command and prints a notice to the console that ran
        /// it; the command name is compared without regard to case.
        /// </summary>
        private static bool Prefix(Terminal.ConsoleCommand __instance, Terminal.ConsoleEventArgs args)
        {
            if (!TweaksPlugin.CE_SeedPrivacy_Enabled.Value || !TweaksPlugin.CE_SeedPrivacy_BlockPrintSeeds.Value ||
                !string.Equals(__instance.Command, "printseeds", StringComparison.OrdinalIgnoreCase)) return true;
            // Admins and the host keep the command when the optional admin bypass is enabled.
            if (TweaksPlugin.CE_SeedPrivacy_AdminBypass.Value &&
                (TweaksPlugin.IsLocalPlayerAdmin() || (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost())))
                return true;
            args.Context.AddString("printseeds is disabled by Tweaks.");
            return false;
        }
    }

    // Hide the world name in the server's lobby data while the lobby is created.
    [HarmonyPatch(typeof(ZPlayFabMatchmaking), "CreateLobby")]
    private static class Patch_ZPlayFabMatchmaking_CreateLobby
    {
        private static void Prefix(ZPlayFabMatchmaking __instance, out (PlayFabMatchmakingServerData Data, string WorldName) __state)
        {
            // The default state has a null Data, which tells the finalizer that nothing was
            // changed.
            __state = default;
            if (!TweaksPlugin.CE_SeedPrivacy_Enabled.Value || !TweaksPlugin.CE_SeedPrivacy_HideSeedInPlayFab.Value ||
                __instance.m_serverData == null) return;
            __state = (__instance.m_serverData, __instance.m_serverData.worldName);
            __instance.m_serverData.worldName = "Hidden";
        }

        /// <summary>
        /// Runs even if CreateLobby throws, and writes the saved world name back onto the same
        /// server data object that was changed.
        /// </summary>
        private static void Finalizer((PlayFabMatchmakingServerData Data, string WorldName) __state)
        {
            if (__state.Data != null) __state.Data.worldName = __state.WorldName;
        }
    }
}
