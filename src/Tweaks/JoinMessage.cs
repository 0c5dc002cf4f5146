/*
 * Rewrites Game.UpdateRespawn so its arrival chat call goes through Send instead of Chat.SendText.
 * Send forwards the game's text unchanged when the feature is off, sends the trimmed configured
 * text when it is on, and sends nothing when that text is blank.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Tweaks;

internal static class JoinMessage
{
    private const string ArrivalToken = "$text_player_arrived";
    /// <summary>
    /// The parameters match the instance call being replaced: the Chat reference, talker type and
    /// text already on the stack become the three arguments of this static method.
    /// </summary>
    internal static void Send(Chat chat, Talker.Type type, string originalText)
    {
        if (chat == null) return;
        if (!TweaksPlugin.CE_JoinMessage_Enabled.Value)
        {
            // Restore the game's original message when the optional custom arrival notice is disabled.
            chat.SendText(type, originalText);
            return;
        }
        string message = TweaksPlugin.CE_JoinMessage_Text.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message)) return; // No arrival notice at all when the text is blank.
        chat.SendText(type, message.Trim());
    }

    [HarmonyPatch(typeof(Game), "UpdateRespawn")]
    private static class Patch_Game_UpdateRespawn
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo sendText = AccessTools.Method(typeof(Chat), nameof(Chat.SendText), new[]{typeof(Talker.Type), typeof(string)});
            MethodInfo replacement = AccessTools.Method(typeof(JoinMessage), nameof(JoinMessage.Send));
            // Finds the arrival token first and then the next SendText call after it, so only the
            // call that follows that text is swapped.
            CodeMatcher matcher = new CodeMatcher(instructions)
                .MatchForward(false, new CodeMatch(OpCodes.Ldstr, ArrivalToken))
                .MatchForward(false, new CodeMatch(OpCodes.Callvirt, sendText));
            // If either match fails, the instructions are returned unchanged and only a warning is
            // logged.
            if (!matcher.IsValid)
            {
                TweaksPlugin.Log.LogWarning("JoinMessage: arrival message call not found in Game.UpdateRespawn. Feature disabled.");
                return matcher.InstructionEnumeration();
            }
            // Call replaces Callvirt because Send is static.
            return matcher.SetInstruction(new CodeInstruction(OpCodes.Call, replacement)).InstructionEnumeration();
        }
    }
}
