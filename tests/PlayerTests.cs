/*
 * Checks the player-facing settings: forced public map pins and their admin bypass, the arrival
 * shout, auto-pickup range, skill loss on death, per-skill gain, and base player values. Each test
 * sets TweaksPlugin entries, drives game methods directly, and asserts on the fields they change.
 * The last two tests check that turning a section off restores the game's own values, even after
 * repeated changes and after ObjectDB is gone.
 */
using UnityEngine;
using Xunit;

namespace Tweaks.Tests;

public sealed class PlayerTests : WorldTest
{
    [Fact]
    public void MapPins_ArePublicOnSpawnAndWhenSwitchedOn_AndAPrivateRequestIsMadePublic()
    {
        TweaksPlugin.CE_ForcePlayerPins_Enabled.Value = true;
        // Forcing pins makes the reference position public at once, and a later private request is
        // turned back into public.
        Assert.True(Net.m_publicReferencePosition);
        Net.SetPublicReferencePosition(false);
        Assert.True(Net.m_publicReferencePosition);

        // With forcing off, a newly spawned player keeps the private choice until the setting is
        // turned on again.
        TweaksPlugin.CE_ForcePlayerPins_Enabled.Value = false;
        Net.SetPublicReferencePosition(false);
        SpawnPlayer();
        Assert.False(Net.m_publicReferencePosition);
        TweaksPlugin.CE_ForcePlayerPins_Enabled.Value = true;
        Assert.True(Net.m_publicReferencePosition);
    }

    [Fact]
    public void MapPins_AnAdminWithAdminBypassKeepsTheChoice()
    {
        TweaksPlugin.CE_ForcePlayerPins_Enabled.Value = true;
        // The local platform id in the admin list makes this client an admin; AdminBypass is on by
        // default, so the private choice stands.
        Net.m_adminList.Add(Net.m_localPlatformId);
        Net.SetPublicReferencePosition(false);
        Assert.False(Net.m_publicReferencePosition);

        TweaksPlugin.CE_AdminBypass.Value = false;
        Net.SetPublicReferencePosition(false);
        Assert.True(Net.m_publicReferencePosition);
    }

    /// <summary>
    /// Sets the join message, spawns the player through Game.UpdateRespawn, and returns the single
    /// chat line that results, or null if there is none. Assert.Single fails if more than one line
    /// was sent.
    /// </summary>
    private static string? Arrival(bool enabled, string text)
    {
        TweaksPlugin.CE_JoinMessage_Enabled.Value = enabled;
        TweaksPlugin.CE_JoinMessage_Text.Value = text;
        var prefab = new GameObject("Player");
        // The prefab stays inactive so its components do not wake up as a live player; Game
        // instantiates it and the template is destroyed afterwards.
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Skills>();
        prefab.AddComponent<Player>();
        Chat chat = Spawn<Chat>();
        Spawn<Game>(setup: g => g.m_playerPrefab = prefab).UpdateRespawn(0f);
        Object.Destroy(prefab);
        return chat.m_chatBuffer.Count == 0 ? null : Assert.Single(chat.m_chatBuffer);
    }

    [Fact]
    public void JoinMessage_TheArrivalShoutIsTheConfiguredText()
    {
        // Surrounding spaces are trimmed from the configured text.
        Assert.Equal("Shout: Skål!", Arrival(true, " Skål! "));
    }

    [Fact]
    public void JoinMessage_BlankTextSendsNothing_AndDisabledSendsTheGamesOwn()
    {
        // Text of spaces only sends no shout at all. With the feature off, the game's own
        // localisation key is shouted.
        Assert.Null(Arrival(true, "  "));
        Assert.Equal("Shout: $text_player_arrived", Arrival(false, "Skål!"));
    }

    [Fact]
    public void AutoPickup_UsesTheConfiguredRange_ReadAtEachPickup()
    {
        // The drop lies 5 units away, so a range of 4 misses it and 6 picks it up.
        ItemDrop drop = Spawn<ItemDrop>(position: new Vector3(5f, 0f, 0f));
        TweaksPlugin.CE_AutoPickupRange.Value = 4f;
        Player.AutoPickup(0.02f);
        Assert.Empty(Player.m_inventory.m_inventory);
        TweaksPlugin.CE_AutoPickupRange.Value = 6f;
        Player.AutoPickup(0.02f);
        Assert.Contains(drop.m_itemData, Player.m_inventory.m_inventory);
        // The player's own m_autoPickupRange is expected to stay at 2, so the setting is read at
        // each pickup rather than written into the player.
        Assert.Equal(2f, Player.m_autoPickupRange);
    }

    [Fact]
    public void SkillDeathLoss_LosesTheConfiguredFractionTimesTheWorldRate_AndZeroLosesNothing()
    {
        Player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 50f;
        TweaksPlugin.CE_SkillDeathLoss_Factor.Value = 0.1f;
        // Loss = factor × world rate = 0.1 × 2 = 0.2, so level 50 drops to 40. The finally block
        // restores the static rate for later tests.
        Game.m_skillReductionRate = 2f;
        try { Player.m_skills.OnDeath(); }
        finally { Game.m_skillReductionRate = 1f; }
        Assert.Equal(40f, Player.m_skills.GetSkillLevel(Skills.SkillType.Swords), 3);

        // A factor of 0 leaves the level at 40.
        TweaksPlugin.CE_SkillDeathLoss_Factor.Value = 0f;
        Player.m_skills.OnDeath();
        Assert.Equal(40f, Player.m_skills.GetSkillLevel(Skills.SkillType.Swords), 3);
    }

    [Fact]
    public void SkillGain_EachSkillIsMultipliedByItsOwnSetting()
    {
        // Swords gains 1 × 0.5 = 0.5, while Axes, left at its default, gains the full 1.
        TweaksPlugin.CE_SkillGain[Skills.SkillType.Swords].Value = 0.5f;
        Player.m_skills.RaiseSkill(Skills.SkillType.Swords, 1f);
        Player.m_skills.RaiseSkill(Skills.SkillType.Axes, 1f);
        Assert.Equal(0.5f, Player.m_skills.GetSkillLevel(Skills.SkillType.Swords), 3);
        Assert.Equal(1f, Player.m_skills.GetSkillLevel(Skills.SkillType.Axes), 3);
    }

    [Fact]
    public void PlayerTuning_ASpawnedPlayerGetsTheConfiguredValues_AndDisablingRestoresThem()
    {
        TweaksPlugin.CE_PlayerBase_Enabled.Value = TweaksPlugin.CE_Eitr_Enabled.Value = true;
        TweaksPlugin.CE_Stamina_Enabled.Value = TweaksPlugin.CE_PlayerReach_Enabled.Value = true;
        TweaksPlugin.CE_PlayerBase_Health.Value = 60f;
        TweaksPlugin.CE_Eitr_Base.Value = 30f;
        TweaksPlugin.CE_Stamina_Base.Value = 90f;
        TweaksPlugin.CE_PlayerReach_InteractDistance.Value = 9f;
        // The carry-weight bonus is found by the status effect's name, BeltStrength, in ObjectDB;
        // its own value is 150.
        var belt = new SE_Stats { name = "BeltStrength", m_addMaxCarryWeight = 150f };
        Spawn<ObjectDB>(setup: db => db.m_StatusEffects.Add(belt));
        TweaksPlugin.CE_PlayerBase_MegingjordBonus.Value = 250f;
        Player player = SpawnPlayer();
        player.GetSEMan().AddStatusEffect(belt);

        Assert.Equal(60f, player.GetMaxHealth());
        Assert.Equal(30f, player.GetMaxEitr());
        Assert.Equal(90f, player.m_stamina);
        // The carry weight is 550 with the bonus at 250, and 450 once the section is off, which is
        // the 100 difference between 250 and the belt's own 150.
        Assert.Equal(550f, player.GetMaxCarryWeight());
        // The chest is 7 units away, within the 9-unit interact distance; opening it sets the
        // container GUI's auto-close distance to 4.
        Container chest = Spawn<Container>(position: new Vector3(7f, 0f, 0f));
        Assert.True(player.Interact(chest.gameObject, false, false));
        PlayerLoop.RunFrame();
        Assert.Same(chest, Gui.m_currentContainer);
        Assert.Equal(4f, Gui.m_autoCloseDistance);

        TweaksPlugin.CE_PlayerBase_Enabled.Value = TweaksPlugin.CE_Eitr_Enabled.Value = false;
        TweaksPlugin.CE_Stamina_Enabled.Value = TweaksPlugin.CE_PlayerReach_Enabled.Value = false;
        // Turning the sections off restores health, eitr, stamina and interact distance to 25, 0,
        // 50 and 5.
        Assert.Equal((25f, 0f, 50f, 5f), (player.GetMaxHealth(), player.GetMaxEitr(), player.GetMaxStamina(), player.m_maxInteractDistance));
        Assert.Equal(450f, player.GetMaxCarryWeight());
    }

    [Fact]
    public void PlayerTuning_OriginalsSurviveSeveralChangesInARow()
    {
        // The base HP is set to 33 before anything is enabled, so 33 is what a later disable must
        // restore.
        Player.m_baseHP = 33f;
        var belt = new SE_Stats { name = "BeltStrength", m_addMaxCarryWeight = 150f };
        ObjectDB world = Spawn<ObjectDB>(setup: db => db.m_StatusEffects.Add(belt));
        TweaksPlugin.CE_PlayerBase_Enabled.Value = true;
        TweaksPlugin.CE_PlayerBase_Health.Value = 70f;
        // Two edits in a row and an off-on cycle must not overwrite the saved original: the value
        // ends at the latest edit, 90.
        TweaksPlugin.CE_PlayerBase_Health.Value = 90f;
        TweaksPlugin.CE_PlayerBase_Enabled.Value = false;
        TweaksPlugin.CE_PlayerBase_Enabled.Value = true;
        Assert.Equal(90f, Player.m_baseHP);
        TweaksPlugin.CE_PlayerBase_MegingjordBonus.Value = 75f;

        // The world is left; the belt effect is an asset that outlives it, and the section is changed at the menu.
        UnityEngine.Object.Destroy(world.gameObject);
        // With ObjectDB gone, disabling must still restore both the saved HP of 33 and the belt's
        // own 150 rather than the earlier bonus of 75.
        TweaksPlugin.CE_PlayerBase_MegingjordBonus.Value = 60f;
        TweaksPlugin.CE_PlayerBase_Enabled.Value = false;
        Assert.Equal((33f, 150f), (Player.m_baseHP, belt.m_addMaxCarryWeight));
        TweaksPlugin.CE_PlayerBase_Enabled.Value = true;
        Spawn<ObjectDB>(setup: db => db.m_StatusEffects.Add(belt));
        // A new ObjectDB with the section on picks up the latest bonus of 60, and disabling
        // restores 150 again.
        Assert.Equal(60f, belt.m_addMaxCarryWeight);
        TweaksPlugin.CE_PlayerBase_Enabled.Value = false;
        Assert.Equal(150f, belt.m_addMaxCarryWeight);
    }
}
