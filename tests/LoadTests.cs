/*
 * Tests that loading the plug-in writes a complete config, that it carries values over from an
 * older file, and that unloading leaves the game untouched. It also tests that a config edited on
 * disk while the game runs is read back in. Both tests rely on the shared PluginFixture, which has
 * already loaded the plug-in once from a seeded older-version file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tweaks.Tests;

public sealed class LoadTests : WorldTest
{
    [Fact]
    public void Load_WritesEverySection_CarriesOldValues_AndUnloadRestoresTheGame()
    {
        string cfg = File.ReadAllText(PluginFixture.ConfigFile);
        // Each of the 25 numbered sections, from "[01 - " to "[25 - ", appears in the written
        // file.
        for (int section = 1; section <= 25; section++) Assert.Contains($"[{section:00} - ", cfg);
        // The seeded old sections are gone from the file, but Health's old value of 80 is carried
        // into the new entry, and the load printed no warning.
        Assert.DoesNotContain("20 - PlayerBase", cfg);
        Assert.DoesNotContain("08.09 - ColorDay", cfg);
        Assert.Equal(80f, TweaksPlugin.CE_PlayerBase_Health.Value);
        Assert.DoesNotContain("Warning", PluginFixture.LoadOutput);
        Assert.Equal("Delete this item?", Localization.instance.Localize("$tweaks_trash_title"));
        // The trash key is a local, unsynchronised setting, while AdminBypass is synchronised.
        Assert.Contains(TweaksPlugin.ConfigSync.Entries, e => e.BaseConfig == TweaksPlugin.CE_TrashOnDel_Key && !e.SynchronizedConfig);
        Assert.Contains(TweaksPlugin.ConfigSync.Entries, e => e.BaseConfig == TweaksPlugin.CE_AdminBypass && e.SynchronizedConfig);

        TweaksPlugin.CE_PlayerBase_Enabled.Value = true;
        TweaksPlugin.CE_DayCycle_Enabled.Value = true;
        TweaksPlugin.CE_DayCycle_DayRate.Value = 0.5f;
        // With base HP 80 and a day rate of 0.5, the day lasts 1200 / 0.5 = 2400 seconds.
        EnvMan environment = Spawn<EnvMan>();
        Assert.Equal(80f, Player.m_baseHP);
        Assert.Equal(2400L, environment.m_dayLengthSec);

        // Destroying the manager unloads the plug-in. Afterwards no Harmony patch of the mod's
        // GUID may remain, and the player and the day length are back at 25 and 1200.
        Object.Destroy(PluginFixture.Manager);
        // The fixture is shared by every test, so the finally block reloads the plug-in even when
        // an assertion fails.
        try
        {
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m)!.Owners.Contains(TweaksPlugin.ModGUID));
            Assert.Equal(25f, Player.m_baseHP);
            Assert.Equal(1200L, environment.m_dayLengthSec);
        }
        finally { PluginFixture.Load(); }
    }

    [Fact]
    public void EditedConfigFile_IsReloadedWhileTheGameRuns_AndRunsItsHandlers()
    {
        EnvMan environment = Spawn<EnvMan>();
        // The replacements match the text written by WorldTest's reset save; if the format
        // differs, nothing changes and the loop below times out.
        File.WriteAllText(PluginFixture.ConfigFile, File.ReadAllText(PluginFixture.ConfigFile)
            .Replace("24.01 - Enabled = false", "24.01 - Enabled = true")
            .Replace("24.02 - DayRate = 1", "24.02 - DayRate = 0.25"));
        // The reload happens off the test's thread, so frames are pumped every 20 ms until the day
        // length changes, for up to 10 seconds.
        for (var clock = Stopwatch.StartNew(); environment.m_dayLengthSec == 1200L && clock.Elapsed.TotalSeconds < 10;)
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(20);
        }
        Assert.True(TweaksPlugin.CE_DayCycle_Enabled.Value);
        // Enabled with a rate of 0.25, the day lasts 1200 / 0.25 = 4800 seconds.
        Assert.Equal(4800L, environment.m_dayLengthSec);
    }
}
