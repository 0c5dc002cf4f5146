/*
 * Exercises the plug-in's building and structure settings against live game components: workbench
 * ranges, repair and usability, structure support and material loss, vehicle damage, and damage to
 * player-built pieces. Each test flips TweaksPlugin config entries at run time and reads the
 * effect back from the same components, so most checks also prove that changed settings apply to
 * objects that already exist. WorldTest resets every setting to its default before each test. Its
 * Spawn helper builds each object.
 */
using System;
using UnityEngine;
using Xunit;

namespace Tweaks.Tests;

public sealed class BuildingTests : WorldTest
{
    [Fact]
    public void Workbench_RangesApplyOnStartAndOnChange_AndOpeningItRepairsWithOneEffect()
    {
        // Roof and fire are both ignored here so that the Interact at the end is not refused for a
        // missing roof or fire; the second test shows that both are needed for that.
        TweaksPlugin.CE_Workbench_AutoRepair.Value = TweaksPlugin.CE_Workbench_IgnoreRoof.Value = TweaksPlugin.CE_Workbench_IgnoreFire.Value = true;
        CircleProjector marker = Spawn<CircleProjector>();
        var effect = new GameObject("vfx_repair");
        // The player-base area is its own object, with an EffectArea of type PlayerBase. Its
        // SphereCollider is handed to the station, and the player-base radius setting later
        // resizes that collider.
        var playerBase = new GameObject("PlayerBase", typeof(SphereCollider), typeof(EffectArea));
        playerBase.GetComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        var sphere = playerBase.GetComponent<SphereCollider>();
        // Setup runs before Awake, so the marker, the collider and the repair effect are already
        // on the station when its start-up logic runs.
        CraftingStation station = Spawn<CraftingStation>(position: new Vector3(3f, 0f, 0f), setup: s =>
        {
            s.m_areaMarker = marker.gameObject;
            s.m_effectAreaCollider = sphere;
            s.m_repairItemDoneEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } };
        });
        playerBase.transform.SetParent(station.transform);
        // The extension sits at x 10, which is 7 units from the station at x 3.
        Spawn<StationExtension>(position: new Vector3(10f, 0f, 0f));
        // One frame lets the station start. With settings at their defaults, the test expects all
        // three ranges at 20 and the extension out of reach.
        PlayerLoop.RunFrame();
        Assert.Equal((20f, 20f, 20f), (station.m_rangeBuild, marker.m_radius, sphere.radius));
        Assert.Empty(station.GetExtensions());

        // No frame runs after these changes, so they must apply at once. A radius of 8 now reaches
        // the extension 7 away. Build range and marker follow the build radius (30), while the
        // sphere follows the player-base radius (40).
        TweaksPlugin.CE_Workbench_ExtensionRadius.Value = 8f;
        TweaksPlugin.CE_Workbench_BuildRadius.Value = 30f;
        TweaksPlugin.CE_Workbench_PlayerBaseRadius.Value = 40f;
        Assert.Single(station.GetExtensions());
        Assert.Equal((30f, 30f, 40f), (station.m_rangeBuild, marker.m_radius, sphere.radius));

        ItemDrop.ItemData sword = Item(Player.m_inventory, row: 1), axe = Item(Player.m_inventory, row: 1);
        (sword.m_durability, axe.m_durability) = (10f, 50f);
        // Opening the station repairs both worn items to 100 in one go. The repair effect is
        // spawned once, not once per item.
        Assert.True(Player.Interact(station.gameObject, false, false));
        Assert.Equal((100f, 100f, 1), (sword.m_durability, axe.m_durability, Count("vfx_repair(Clone)")));
    }

    [Fact]
    public void Workbench_NoRoofOrFireIsNeededWhenSet_AndTheStationKeepsItsOwnRequirements()
    {
        CraftingStation station = Spawn<CraftingStation>();
        TweaksPlugin.CE_Workbench_IgnoreRoof.Value = true;
        // Ignoring the roof alone still leaves the station unusable. CheckUsable passes only once
        // fire is ignored too, and the station's own require flags stay true, so the settings skip
        // the checks without rewriting the station's fields.
        Assert.False(station.CheckUsable(Player, false));
        TweaksPlugin.CE_Workbench_IgnoreFire.Value = true;
        Assert.True(station.CheckUsable(Player, false));
        Assert.True(station.m_craftRequireRoof && station.m_craftRequireFire);
    }

    [Fact]
    public void Structures_StandWithoutSupport_AndMaterialLossIsReducedByItsPercentage()
    {
        // The wood piece is spawned at height 50 with m_support 0, and its ZNetView is added
        // first. The section and wood's loss percentage are set only afterwards.
        WearNTear wood = Spawn<WearNTear>(position: new Vector3(0f, 50f, 0f), setup: w => w.m_support = 0f, before: typeof(ZNetView));
        TweaksPlugin.CE_Structures_Enabled.Value = true;
        TweaksPlugin.CE_StructureSupportLoss[WearNTear.MaterialType.Wood].Value = 40f;
        // With a loss setting of 40, the expected losses are 0.09 and 0.06, and the unsupported
        // piece still has no support.
        wood.GetMaterialProperties(out _, out _, out float horizontal, out float vertical);
        Assert.Equal(0.09f, horizontal, 4);
        Assert.Equal(0.06f, vertical, 4);
        Assert.False(wood.HaveSupport());

        // With IgnoreSupport on, both losses become 0 and HaveSupport reports true while m_support
        // is still 0.
        TweaksPlugin.CE_Structures_IgnoreSupport.Value = true;
        wood.GetMaterialProperties(out _, out _, out horizontal, out vertical);
        Assert.Equal((0f, 0f, true), (horizontal, vertical, wood.HaveSupport()));
    }

    /// <summary>
    /// Default hit: type Undefined, 10 blunt damage, no fire. Callers change the type or the
    /// amounts by name.
    /// </summary>
    private static HitData Hit(HitData.HitType type = HitData.HitType.Undefined, float blunt = 10f, float fire = 0f) =>
        new() { m_hitType = type, m_damage = { m_blunt = blunt, m_fire = fire } };

    [Fact]
    public void Vehicles_TakeNoDamageOrNoWaterDamage_AsSet()
    {
        // Both vehicles are WearNTear pieces at height 29. Ship and Vagon are added before
        // WearNTear, so they exist when it starts.
        WearNTear boat = Spawn<WearNTear>("Karve", new Vector3(0f, 29f, 0f), before: new[] { typeof(ZNetView), typeof(Ship) });
        WearNTear cart = Spawn<WearNTear>("Cart", new Vector3(0f, 29f, 0f), before: new[] { typeof(ZNetView), typeof(Vagon) });
        TweaksPlugin.CE_Vehicles_PreventBoatWaterDamage.Value = TweaksPlugin.CE_Vehicles_PreventCartWaterDamage.Value = true;
        // The boat gets a water force and a wear tick, and the cart gets a wear tick. It then
        // takes one default hit, so the expected 90 is 10 blunt from the hit and nothing from
        // water.
        boat.GetComponent<Ship>().UpdateWaterForce(10f, 0.02f);
        boat.UpdateWear(0f);
        cart.UpdateWear(0f);
        boat.RPC_Damage(0L, Hit());
        Assert.Equal((90f, 100f), (boat.m_health, cart.m_health));

        // With damage prevention on, the same hits leave both vehicles where they were.
        TweaksPlugin.CE_Vehicles_PreventBoatDamage.Value = TweaksPlugin.CE_Vehicles_PreventCartDamage.Value = true;
        boat.RPC_Damage(0L, Hit());
        cart.RPC_Damage(0L, Hit());
        Assert.Equal((90f, 100f), (boat.m_health, cart.m_health));
    }

    /// <summary>
    /// Places a WearNTear with a Piece whose m_creator is the nonzero id 1, set before Awake, so
    /// the piece counts as player-built.
    /// </summary>
    private static WearNTear Built(Vector3 position) =>
        Spawn<WearNTear>(position: position, setup: w => w.GetComponent<Piece>().m_creator = 1L, before: new[] { typeof(ZNetView), typeof(Piece) });

    [Fact]
    public void StructureDamage_PlayerBuiltPiecesAreSparedWeatherFireImpactsAndTrees()
    {
        // A Game component is spawned before the pieces are built.
        Spawn<Game>();
        WearNTear wall = Built(new Vector3(0f, 10f, 0f));
        WearNTear hut = Built(new Vector3(2500f, 50f, 0f));
        WearNTear forge = Built(new Vector3(4500f, 50f, 0f));
        // The wall is marked wet for the wear ticks.
        wall.m_rainWet = true;
        Action wear = () => Array.ForEach(new[] { wall, hut, forge }, piece => piece.UpdateWear(0f));
        wear();
        // Tree and cart hits do nothing to the wall. The mixed hit loses only its 5 blunt, so the
        // 10 fire is ignored and the wall ends at 95.
        wall.RPC_Damage(0L, Hit(HitData.HitType.Tree));
        wall.RPC_Damage(0L, Hit(HitData.HitType.Cart));
        wall.RPC_Damage(0L, Hit(blunt: 5f, fire: 10f));
        Assert.Equal((95f, 100f, 100f), (wall.m_health, hut.m_health, forge.m_health));

        // With protection off, another wear tick costs each piece a different amount: the wall 1,
        // the hut 0.5 and the forge 5.
        TweaksPlugin.CE_StructuresDamage_Enabled.Value = false;
        wear();
        Assert.Equal((94f, 99.5f, 95f), (wall.m_health, hut.m_health, forge.m_health));
    }

    [Fact]
    public void StructureDamage_AttacksAreReducedByTheAttackersOwnPercentage()
    {
        WearNTear wall = Built(new Vector3(0f, 50f, 0f));
        Character wolf = Spawn<Character>(before: typeof(ZNetView));
        Character pet = Spawn<Character>(before: typeof(ZNetView));
        pet.SetTamed(true);
        // Creature attacks are cut by 50 percent, and a tamed attacker is not blocked.
        TweaksPlugin.CE_StructuresDamage_CreatureReduction.Value = 50f;
        TweaksPlugin.CE_StructuresDamage_PreventTamedDamage.Value = false;
        // Three default 10-blunt hits, from the player, a wild creature and a tame one, together
        // take 15 off the wall's 100.
        foreach (Character attacker in new[] { Player, wolf, pet })
        {
            HitData hit = Hit();
            hit.SetAttacker(attacker);
            wall.RPC_Damage(0L, hit);
        }
        Assert.Equal(85f, wall.m_health);
    }
}
