// Small replacement for the parts of HarmonyX (BepInEx's fork of Harmony) that the plug-in calls and that
// Lib.Harmony names otherwise; each hands on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches) =>
            useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
