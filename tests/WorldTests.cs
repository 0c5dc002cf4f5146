/*
 * Checks the world settings: planting outside a plant's biome, creature faction remapping,
 * floating drops, comfort range, protected zones around boss altars and listed objects, the day
 * length, and hiding the seed. Tests build ghosts and objects with the harness helpers, call the
 * game's placement, growth, lobby and console methods, and assert on their results and messages.
 * Several tests confirm that turning a setting off or changing it takes effect on objects that
 * already exist.
 */
using UnityEngine;
using Xunit;

namespace Tweaks.Tests;

public sealed class WorldTests : WorldTest
{
    /// <summary>
    /// Makes a Piece named sapling_barley with an optional biome restriction, optionally adds a
    /// Plant, and sets it as the player's placement ghost.
    /// </summary>
    private Piece Ghost(Vector3 position, Heightmap.Biome onlyIn = Heightmap.Biome.None, bool plant = false)
    {
        Piece ghost = Spawn<Piece>("sapling_barley", position, p => p.m_onlyInBiome = onlyIn);
        if (plant) ghost.gameObject.AddComponent<Plant>();
        Player.m_placementGhost = ghost.gameObject;
        return ghost;
    }

    [Fact]
    public void Plants_ArePlacedAndGrowInAnyBiome_OnlyWhileIgnoreBiomeIsOn()
    {
        Piece ghost = Ghost(new Vector3(2f, 0f, 0f), Heightmap.Biome.Plains, plant: true);
        Plant crop = Spawn<Plant>(position: new Vector3(0f, 0f, 500f), setup: p => p.m_biome = Heightmap.Biome.Plains);
        Player.UpdatePlacementGhost(false);
        crop.UpdateHealth(0);
        // IgnoreBiome is on by default, so both the ghost and the grown crop pass, while the biome
        // fields of both stay Plains.
        Assert.Equal(Player.PlacementStatus.Valid, Player.m_placementStatus);
        Assert.Equal(Plant.Status.Healthy, crop.m_status);
        Assert.Equal((Heightmap.Biome.Plains, Heightmap.Biome.Plains), (ghost.m_onlyInBiome, crop.m_biome));

        // Turning it off makes both checks fail with WrongBiome, without a new object being
        // spawned.
        TweaksPlugin.CE_Plants_IgnoreBiome.Value = false;
        Player.UpdatePlacementGhost(false);
        crop.UpdateHealth(0);
        Assert.Equal(Player.PlacementStatus.WrongBiome, Player.m_placementStatus);
        Assert.Equal(Plant.Status.WrongBiome, crop.m_status);
    }

    [Fact]
    public void Plants_IgnoringTheBiomeKeepsTheOtherChecks()
    {
        Plant crop = Spawn<Plant>(setup: p => p.m_biome = Heightmap.Biome.Plains);
        // A second plant 0.5 units away still gives NotEnoughSpace, so ignoring the biome keeps
        // the spacing check.
        Spawn<Plant>(position: new Vector3(0.5f, 0f, 0f), setup: p => p.m_biome = Heightmap.Biome.Plains);
        crop.UpdateHealth(0);
        Assert.Equal(Plant.Status.NotEnoughSpace, crop.m_status);

        // A location named Eikthyrnir at the origin makes the ghost 2 units away Invalid.
        Spawn<Location>("Eikthyrnir");
        Ghost(new Vector3(2f, 0f, 0f), Heightmap.Biome.Plains, plant: true);
        Player.UpdatePlacementGhost(false);
        Assert.Equal(Player.PlacementStatus.Invalid, Player.m_placementStatus);
    }

    [Fact]
    public void FactionRemap_CreaturesTakeTheMappedFaction_PlayersAndTamedKeepTheirs_TamingRestores()
    {
        var prefab = new GameObject("Boar");
        // The prefab stays inactive, so its Character does not wake until an instance is
        // activated; it is registered in ZNetScene with the AnimalsVeg faction.
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        Spawn<ZNetScene>(setup: s => s.m_prefabs.Add(prefab));
        TweaksPlugin.CE_AllFaction_Enabled.Value = true;
        TweaksPlugin.CE_AllFaction_AnimalsVeg.Value = Character.Faction.Undead;

        Character boar = Object.Instantiate(prefab).GetComponent<Character>();
        boar.gameObject.SetActive(true);
        Character pet = Object.Instantiate(prefab).GetComponent<Character>();
        pet.gameObject.SetActive(true);
        // An activated instance takes the mapped Undead; taming the second one returns it to the
        // prefab's AnimalsVeg.
        Assert.Equal(Character.Faction.Undead, boar.m_faction);
        pet.SetTamed(true);
        Assert.Equal(Character.Faction.AnimalsVeg, pet.m_faction);

        // Changing the mapping moves the live wild creature to Demon, while the tame one and the
        // player keep theirs; disabling the feature restores AnimalsVeg.
        TweaksPlugin.CE_AllFaction_AnimalsVeg.Value = Character.Faction.Demon;
        Assert.Equal((Character.Faction.Demon, Character.Faction.AnimalsVeg, Character.Faction.Players), (boar.m_faction, pet.m_faction, Player.m_faction));
        TweaksPlugin.CE_AllFaction_Enabled.Value = false;
        Assert.Equal(Character.Faction.AnimalsVeg, boar.m_faction);
        Object.Destroy(prefab);
    }

    [Fact]
    public void FloatItems_DroppedItemsGetFloating()
    {
        // ZNetView, Rigidbody and SphereCollider come first; with the feature on by default, a new
        // drop gets a Floating component, and with it off it does not.
        ItemDrop drop = Spawn<ItemDrop>(before: new[] { typeof(ZNetView), typeof(Rigidbody), typeof(SphereCollider) });
        Assert.NotNull(drop.GetComponent<Floating>());
        TweaksPlugin.CE_FloatItems_Enabled.Value = false;
        drop = Spawn<ItemDrop>(before: new[] { typeof(ZNetView), typeof(Rigidbody), typeof(SphereCollider) });
        Assert.Null(drop.GetComponent<Floating>());
    }

    [Fact]
    public void ComfortRange_PiecesCountWithinTheConfiguredRadius()
    {
        // The comfort piece lies 20 units away: it counts by default and not once the setting is
        // off.
        Piece bed = Spawn<Piece>(position: new Vector3(20f, 0f, 0f), setup: p => p.m_comfort = 1);
        Assert.Contains(bed, SE_Rested.GetNearbyComfortPieces(Vector3.zero));
        TweaksPlugin.CE_ComfortRange_Enabled.Value = false;
        Assert.DoesNotContain(bed, SE_Rested.GetNearbyComfortPieces(Vector3.zero));
    }

    [Fact]
    public void BossAltar_BlocksBuildingAndTerrainWithinItsRadius_WithTheLocalisedMessage()
    {
        // The altar is at z 48: the ghost at z 2 is 46 away and refused, and the terrain operation
        // at z -4 with radius 3 is refused too.
        Spawn<Location>("Eikthyrnir(Clone)", new Vector3(0f, 0f, 48f));
        Piece piece = Ghost(new Vector3(0f, 0f, 2f));
        var hoe = new GameObject("raise");
        hoe.AddComponent<TerrainOp>().m_radius = 3f;

        Assert.False(Player.TryPlacePiece(piece));
        Assert.Null(Attack.SpawnOnHitTerrain(new Vector3(0f, 0f, -4f), hoe, Player));
        // The refusals show the two localised messages, in order.
        Assert.Equal(new[] { "You cannot build this close to a boss altar.", "You cannot change the ground this close to a boss altar." },
            Messages.m_shownMessages);
        // Moved to z -3, the ghost is 51 away and can be placed.
        Player.m_placementGhost!.transform.position = new Vector3(0f, 0f, -3f);
        Assert.True(Player.TryPlacePiece(piece));
    }

    [Fact]
    public void ProtectedZones_AdminsWithAdminBypassAreNotBlocked()
    {
        Spawn<Location>("Eikthyrnir");
        Piece piece = Ghost(new Vector3(2f, 0f, 0f));
        // An admin with AdminBypass on, as by default, may build next to the altar; with it off,
        // the same placement is refused.
        Net.m_adminList.Add(Net.m_localPlatformId);
        Assert.True(Player.TryPlacePiece(piece));
        TweaksPlugin.CE_AdminBypass.Value = false;
        Assert.False(Player.TryPlacePiece(piece));
    }

    [Fact]
    public void ProtectedObjects_BlockAroundListedLocationsAndVegetation_ReReadWhenChanged()
    {
        // Both lists take comma-separated names with spaces around them; the cave lies 498 units
        // from the ghost, and the copper rock 20.
        TweaksPlugin.CE_ProtectedAreaObjects_Locations.Value = "Crypt2, TrollCave02";
        TweaksPlugin.CE_ProtectedAreaObjects_Vegetations.Value = "rock4_copper";
        Spawn<Location>("TrollCave02(Clone)", new Vector3(500f, 0f, 0f));
        Spawn<ZNetView>("rock4_copper(Clone)", new Vector3(0f, 0f, 20f));
        Piece piece = Ghost(new Vector3(2f, 0f, 0f));
        Assert.False(Player.TryPlacePiece(piece));
        // The copper rock alone blocks the ghost, with a single protected-area message.
        Assert.Equal("You cannot build in this protected area.", Assert.Single(Messages.m_shownMessages));

        // Clearing the vegetation list is read again at once, so the same ghost may be placed.
        TweaksPlugin.CE_ProtectedAreaObjects_Vegetations.Value = "";
        Assert.True(Player.TryPlacePiece(piece));
        // The ghost and the player are moved to 20 units from the listed cave, and placement is
        // refused again.
        Player.m_placementGhost!.transform.position = new Vector3(480f, 0f, 0f);
        Player.transform.position = new Vector3(480f, 0f, 2f);
        Assert.False(Player.TryPlacePiece(piece));
    }

    [Fact]
    public void DayCycle_TheDayLastsOneOverDayRate_AndDisablingRestoresIt()
    {
        EnvMan environment = Spawn<EnvMan>();
        TweaksPlugin.CE_DayCycle_Enabled.Value = true;
        TweaksPlugin.CE_DayCycle_DayRate.Value = 0.25f;
        // Day length is 1200 / rate: 0.25 gives 4800 and 0.5 gives 2400, and disabling restores
        // 1200.
        Assert.Equal(4800L, environment.m_dayLengthSec);
        TweaksPlugin.CE_DayCycle_DayRate.Value = 0.5f;
        Assert.Equal(2400L, environment.m_dayLengthSec);
        TweaksPlugin.CE_DayCycle_Enabled.Value = false;
        Assert.Equal(1200L, environment.m_dayLengthSec);
    }

    private static string PrintSeeds(Terminal terminal)
    {
        // Registers a printseeds command that prints a fixed line, then clears the buffer and runs
        // it, returning the one line it produced.
        new Terminal.ConsoleCommand("printseeds", "prints the world seed", args => args.Context.AddString("World seed: 4rSe3d"));
        terminal.m_chatBuffer.Clear();
        terminal.TryRunCommand("printseeds");
        return Assert.Single(terminal.m_chatBuffer);
    }

    [Fact]
    public void SeedPrivacy_PrintSeedsIsRefused_AndTheLobbyShowsTheWorldAsHidden()
    {
        TweaksPlugin.CE_SeedPrivacy_Enabled.Value = true;
        Terminal terminal = Spawn<Terminal>();
        // With privacy on, the command is refused with the plug-in's message.
        Assert.Equal("printseeds is disabled by Tweaks.", PrintSeeds(terminal));

        var server = new PlayFabMatchmakingServerData { worldName = "Midgard" };
        var lobby = new ZPlayFabMatchmaking { m_serverData = server };
        // The lobby is created under the name Hidden, while the server data keeps the real world
        // name.
        lobby.CreateLobby();
        Assert.Equal(("Hidden", "Midgard"), (lobby.m_lobbyWorldName, server.worldName));
    }

    [Fact]
    public void SeedPrivacy_AdminsAndTheHostKeepPrintSeedsWithItsOwnAdminBypass()
    {
        TweaksPlugin.CE_SeedPrivacy_Enabled.Value = true;
        // General AdminBypass is off, yet the host and then an admin still get the seed, because
        // printseeds has its own bypass; only turning that bypass off refuses them.
        TweaksPlugin.CE_AdminBypass.Value = false;
        Terminal terminal = Spawn<Terminal>();
        Net.m_isServer = true;
        Assert.Equal("World seed: 4rSe3d", PrintSeeds(terminal));
        Net.m_isServer = false;
        Net.m_adminList.Add(Net.m_localPlatformId);
        Assert.Equal("World seed: 4rSe3d", PrintSeeds(terminal));
        TweaksPlugin.CE_SeedPrivacy_AdminBypass.Value = false;
        Assert.Equal("printseeds is disabled by Tweaks.", PrintSeeds(terminal));
    }
}
