/*
 * Lengthens the day by dividing the world's recorded day length by a configured rate clamped to
 * 0.01–1, and puts the recorded length back when the feature is disabled or Restore runs. The
 * static fields track which EnvMan was changed and whether the stored length is valid. The Awake
 * postfix runs Refresh after other patches.
 */
using System;
using HarmonyLib;

namespace Tweaks;

internal static class DayCycle
{
    private static EnvMan? _environment;
    private static long _originalDuration;
    private static bool _applied;

    internal static void Refresh()
    {
        // EnvMan is recreated with each world. Recording its vanilla duration on reload prevents the previous
        // multiplier from leaking into a new world.
        EnvMan? environment = EnvMan.instance;
        if (environment == null) return;
        if (!ReferenceEquals(_environment, environment))
        {
            _environment = environment;
            _applied = false;
        }

        if (!TweaksPlugin.CE_DayCycle_Enabled.Value)
        {
            if (_applied) environment.m_dayLengthSec = _originalDuration;
            _applied = false;
            return;
        }

        // The base length is recorded only on first application, so repeated refreshes scale from
        // the stored value and not from an already scaled one.
        if (!_applied) _originalDuration = environment.m_dayLengthSec;
        float rate = TweaksPlugin.CE_DayCycle_DayRate.Value;
        // A NaN or infinite rate falls back to 1, which leaves the day length as recorded.
        if (float.IsNaN(rate) || float.IsInfinity(rate)) rate = 1f;
        rate = Math.Max(0.01f, Math.Min(1f, rate));
        // Example: 1800 seconds at rate 0.5 gives 3600, and at rate 0.01 gives 180000; the floor
        // of 1 keeps the result positive.
        environment.m_dayLengthSec = Math.Max(1, (long)Math.Round((double)_originalDuration / rate));
        _applied = true;
    }

    internal static void Restore()
    {
        if (_applied && _environment != null) _environment.m_dayLengthSec = _originalDuration;
        _applied = false;
        _environment = null;
    }

    [HarmonyPatch(typeof(EnvMan), "Awake")]
    private static class Patch_EnvMan_Awake
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => Refresh();
    }
}
