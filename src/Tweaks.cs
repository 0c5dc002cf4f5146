/*
 * Entry point of a BepInEx plugin for the game: it declares every setting as a static ConfigEntry
 * that feature classes and Harmony patches read directly, and binds them in Awake. Most settings
 * are registered with ServerSync so a server can push and lock them. Awake binds everything with
 * file saving paused, writes the file once, initializes the feature classes and then applies all
 * Harmony patches. A FileSystemWatcher then watches the config file; each change starts one
 * coroutine that waits for writes to stop before calling Config.Reload. OnDestroy undoes this in
 * reverse order.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using static Skills;
using System.IO;
using ServerSync;
using static WearNTear;


namespace Tweaks
{
    /// <summary>
    /// The plugin metadata set here is read back through Info.Metadata in SetupServerSync, so
    /// ModGUID becomes the ServerSync channel id and ModVersion becomes both the current and the
    /// minimum accepted version.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class TweaksPlugin : BaseUnityPlugin
    {
        public const string ModName = "Tweaks";
        public const string ModVersion = "1.2.3";
        public const string ModGUID = "caldebex." + ModName;
        /// <summary>
        /// Patches are applied under ModGUID, so UnpatchSelf in OnDestroy removes only the patches
        /// this instance added.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);
        /// <summary>
        /// Assigned at the start of Awake; any use before then would dereference null despite the
        /// null-forgiving initializer.
        /// </summary>
        internal static ManualLogSource Log = null!;
        /// <summary>
        /// A reload waits until this many seconds pass with no further file events, so an edit
        /// written in several bursts is applied once.
        /// </summary>
        private const double ConfigReloadQuietSeconds = 0.75;
        /// <summary>
        /// Reload attempts that fail with an IOException are retried until this count is reached;
        /// other exceptions end the reload at once.
        /// </summary>
        private const int ConfigReloadAttempts = 3;

        /// <summary>
        /// Only consulted through IsAdminBypassActive, which also requires ServerSync to report the
        /// local player as admin.
        /// </summary>
        internal static ConfigEntry<bool> CE_AdminBypass = null!;

        /// <summary>
        /// Like most entries below, this one is bound in BindConfig; the null-forgiving initializer
        /// only silences the compiler until Awake runs.
        /// </summary>
        internal static ConfigEntry<bool> CE_ForcePlayerPins_Enabled = null!;

        /// <summary>
        /// Both join-message entries are synced, so a client shows the server's text and enabled
        /// state when connected.
        /// </summary>
        internal static ConfigEntry<bool> CE_JoinMessage_Enabled = null!;
        internal static ConfigEntry<string> CE_JoinMessage_Text = null!;

        // vegetation
        internal static ConfigEntry<bool> CE_Plants_IgnoreBiome = null!;

        /// <summary>
        /// The master switch for the ten per-faction entries that follow; each of those defaults to
        /// the faction it is named after, so enabling without editing changes nothing.
        /// </summary>
        internal static ConfigEntry<bool> CE_AllFaction_Enabled = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_AnimalsVeg = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_ForestMonsters = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_Undead = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_Demon = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_MountainMonsters = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_SeaMonsters = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_PlainsMonsters = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_Boss = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_MistlandsMonsters = null!;
        internal static ConfigEntry<Character.Faction> CE_AllFaction_DeepNorth = null!;

        // trash
        internal static ConfigEntry<bool> CE_TrashOnDel_Enabled = null!;
        /// <summary>
        /// Bound unsynced, as are the confirm flag and most clock options, so each client keeps its
        /// own value even while the server locks the rest.
        /// </summary>
        internal static ConfigEntry<KeyCode> CE_TrashOnDel_Key = null!;
        internal static ConfigEntry<bool> CE_TrashOnDel_Confirm = null!;
        internal static ConfigEntry<bool> CE_TrashOnDel_AllowHotbar = null!;

        // float items
        internal static ConfigEntry<bool> CE_FloatItems_Enabled = null!;

        /// <summary>
        /// Only the master switch and the icon size of the clock are synced; the font size and the
        /// day, game-time, real-time and icon toggles stay per client.
        /// </summary>
        internal static ConfigEntry<bool> CE_ClockHud_Enabled = null!;

        internal static ConfigEntry<bool> CE_ClockHud_ShowDay = null!;
        internal static ConfigEntry<bool> CE_ClockHud_ShowGameTime = null!;
        internal static ConfigEntry<bool> CE_ClockHud_ShowRealTime = null!;

        internal static ConfigEntry<int> CE_ClockHud_FontSize = null!;

        internal static ConfigEntry<bool> CE_ClockHud_ShowIcon = null!;
        internal static ConfigEntry<float> CE_ClockHud_IconSize = null!;

        // auto-pickup
        internal static ConfigEntry<float> CE_AutoPickupRange = null!;

        /// <summary>
        /// The radius entry paired with this switch is clamped by BepInEx to 1–100 metres.
        /// </summary>
        internal static ConfigEntry<bool> CE_ComfortRange_Enabled = null!;
        internal static ConfigEntry<float> CE_ComfortRange_Radius = null!;

        // skill loss on death
        internal static ConfigEntry<bool> CE_SkillDeathLoss_Enabled = null!;
        /// <summary>
        /// Clamped to 0–1 by its AcceptableValueRange, so a value of 1.5 typed into the file is
        /// clamped back to 1.
        /// </summary>
        internal static ConfigEntry<float> CE_SkillDeathLoss_Factor = null!;

        /// <summary>
        /// Each tuple gives the skill, the text used in the config key, and the readable name used
        /// only in the description. The array index fixes the key number, so reordering entries
        /// renumbers keys and orphans values already saved under the old numbers. The 24 entries
        /// produce keys 12.01 to 12.24.
        /// </summary>
        private static readonly (Skills.SkillType Id, string Key, string Label)[] SkillGainDefinitions =
        {
            (SkillType.Swords, "Swords", "Swords"),
            (SkillType.Knives, "Knives", "Knives"),
            (SkillType.Clubs, "Clubs", "Clubs"),
            (SkillType.Polearms, "Polearms", "Polearms"),
            (SkillType.Spears, "Spears", "Spears"),
            (SkillType.Blocking, "Blocking", "Blocking"),
            (SkillType.Axes, "Axes", "Axes"),
            (SkillType.Bows, "Bows", "Bows"),
            (SkillType.Crossbows, "Crossbows", "Crossbows"),
            (SkillType.Unarmed, "Unarmed", "Unarmed"),
            (SkillType.ElementalMagic, "ElementalMagic", "Elemental Magic"),
            (SkillType.BloodMagic, "BloodMagic", "Blood Magic"),
            (SkillType.Pickaxes, "Pickaxes", "Pickaxes"),
            (SkillType.WoodCutting, "WoodCutting", "Wood Cutting"),
            (SkillType.Run, "Run", "Run"),
            (SkillType.Jump, "Jump", "Jump"),
            (SkillType.Sneak, "Sneak", "Sneak"),
            (SkillType.Swim, "Swim", "Swim"),
            (SkillType.Fishing, "Fishing", "Fishing"),
            (SkillType.Crafting, "Crafting", "Crafting"),
            (SkillType.Cooking, "Cooking", "Cooking"),
            (SkillType.Farming, "Farming", "Farming"),
            (SkillType.Dodge, "Dodge", "Dodge"),
            (SkillType.Ride, "Ride", "Ride"),
        };

        /// <summary>
        /// Filled by BindSkillGain with one entry per SkillGainDefinitions row; a skill type
        /// missing from that array has no key here.
        /// </summary>
        internal static readonly Dictionary<Skills.SkillType, ConfigEntry<float>> CE_SkillGain = new();

        /// <summary>
        /// Radius limited to 0–500 metres; a radius of 0 is allowed.
        /// </summary>
        internal static ConfigEntry<bool> CE_BossAltarsProtection_Enabled = null!;
        internal static ConfigEntry<float> CE_BossAltarsProtection_Radius = null!;

        /// <summary>
        /// The locations and vegetation lists are plain strings that default to empty, so nothing
        /// is listed until they are filled in.
        /// </summary>
        internal static ConfigEntry<bool> CE_ProtectedAreaObjects_Enabled = null!;
        internal static ConfigEntry<float> CE_ProtectedAreaObjects_Radius = null!;
        internal static ConfigEntry<string> CE_ProtectedAreaObjects_Locations = null!;
        internal static ConfigEntry<string> CE_ProtectedAreaObjects_Vegetations = null!;

        // UI small status effect
        internal static ConfigEntry<bool> CE_SmallStatusEffect_Enabled = null!;

        /// <summary>
        /// Changing any of the three radius entries calls CraftingStations.RefreshRanges through
        /// SettingChanged handlers added in BindWorkbench.
        /// </summary>
        internal static ConfigEntry<bool> CE_Workbench_AutoRepair = null!;
        internal static ConfigEntry<float> CE_Workbench_BuildRadius = null!;
        internal static ConfigEntry<float> CE_Workbench_PlayerBaseRadius = null!;
        internal static ConfigEntry<bool> CE_Workbench_IgnoreRoof = null!;
        internal static ConfigEntry<bool> CE_Workbench_IgnoreFire = null!;
        internal static ConfigEntry<float> CE_Workbench_ExtensionRadius = null!;

        /// <summary>
        /// The nine per-material reduction entries are stored in CE_StructureSupportLoss instead of
        /// separate fields.
        /// </summary>
        internal static ConfigEntry<bool> CE_Structures_Enabled = null!;
        internal static ConfigEntry<bool> CE_Structures_IgnoreSupport = null!;
        /// <summary>
        /// Keyed by material type; BindStructures fills one entry per material in its local table.
        /// </summary>
        internal static readonly Dictionary<WearNTear.MaterialType, ConfigEntry<float>> CE_StructureSupportLoss = new();

        /// <summary>
        /// Boat and cart water damage each have a separate switch from full damage prevention.
        /// </summary>
        internal static ConfigEntry<bool> CE_Vehicles_PreventBoatDamage = null!;
        internal static ConfigEntry<bool> CE_Vehicles_PreventBoatWaterDamage = null!;
        internal static ConfigEntry<bool> CE_Vehicles_PreventCartDamage = null!;
        internal static ConfigEntry<bool> CE_Vehicles_PreventCartWaterDamage = null!;

        /// <summary>
        /// Master switch for the rain, water, attacker, snow, Ashlands, fire, impact and tree
        /// options that follow.
        /// </summary>
        internal static ConfigEntry<bool> CE_StructuresDamage_Enabled = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventRainDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventWaterDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventPlayerDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventCreatureDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventTamedDamage = null!;
        /// <summary>
        /// The three reduction percentages are clamped to 0–100: 0 keeps normal damage and 100
        /// blocks the hit.
        /// </summary>
        internal static ConfigEntry<float> CE_StructuresDamage_PlayerReduction = null!;
        internal static ConfigEntry<float> CE_StructuresDamage_CreatureReduction = null!;
        internal static ConfigEntry<float> CE_StructuresDamage_TamedReduction = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventSnowDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventAshlandsDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventFireDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventImpactDamage = null!;
        internal static ConfigEntry<bool> CE_StructuresDamage_PreventTreeDamage = null!;

        /// <summary>
        /// The health, eitr, stamina and reach entries below get their defaults from removed keys
        /// in BindPlayerTuning, so older config files carry their values over.
        /// </summary>
        internal static ConfigEntry<bool> CE_PlayerBase_Enabled = null!;
        internal static ConfigEntry<float> CE_PlayerBase_Health = null!;
        internal static ConfigEntry<float> CE_PlayerBase_CarryWeight = null!;
        internal static ConfigEntry<float> CE_PlayerBase_MegingjordBonus = null!;
        internal static ConfigEntry<bool> CE_Eitr_Enabled = null!;
        internal static ConfigEntry<float> CE_Eitr_Base = null!;
        internal static ConfigEntry<float> CE_Eitr_Regen = null!;
        internal static ConfigEntry<float> CE_Eitr_RegenDelay = null!;
        internal static ConfigEntry<bool> CE_Stamina_Enabled = null!;
        internal static ConfigEntry<float> CE_Stamina_Base = null!;
        internal static ConfigEntry<float> CE_Stamina_Regen = null!;
        internal static ConfigEntry<float> CE_Stamina_RegenDelay = null!;
        internal static ConfigEntry<bool> CE_PlayerReach_Enabled = null!;
        internal static ConfigEntry<float> CE_PlayerReach_BuildDistance = null!;
        internal static ConfigEntry<float> CE_PlayerReach_InteractDistance = null!;

        /// <summary>
        /// Both day-cycle entries call DayCycle.Refresh when changed; OnDestroy calls
        /// DayCycle.Restore.
        /// </summary>
        internal static ConfigEntry<bool> CE_DayCycle_Enabled = null!;
        internal static ConfigEntry<float> CE_DayCycle_DayRate = null!;

        /// <summary>
        /// Has its own admin bypass, independent of CE_AdminBypass.
        /// </summary>
        internal static ConfigEntry<bool> CE_SeedPrivacy_Enabled = null!;
        internal static ConfigEntry<bool> CE_SeedPrivacy_AdminBypass = null!;
        internal static ConfigEntry<bool> CE_SeedPrivacy_BlockPrintSeeds = null!;
        internal static ConfigEntry<bool> CE_SeedPrivacy_HideSeedInPlayFab = null!;

        /// <summary>
        /// Created in SetupServerSync before any setting is bound; Cfg throws if it is still null.
        /// </summary>
        internal static ConfigSync ConfigSync = null!;
        /// <summary>
        /// Bound outside Cfg, so it gets no synced or unsynced suffix; ServerSync uses it as the
        /// locking entry.
        /// </summary>
        private static ConfigEntry<bool> _serverConfigLocked = null!;
        /// <summary>
        /// Null when watching is unavailable or has been disposed.
        /// </summary>
        private FileSystemWatcher? _configWatcher;
        /// <summary>
        /// Raw Stopwatch timestamp of the latest file event; SecondsSinceLastWrite turns the
        /// difference into seconds.
        /// </summary>
        private long _lastConfigWrite;
        /// <summary>
        /// True while a reload coroutine is pending, so a burst of events starts only one
        /// coroutine.
        /// </summary>
        private bool _reloadScheduled;
        /// <summary>
        /// Cleared by DisposeConfigWatcher; the event handler and a running coroutine both check it
        /// and stop once it is false.
        /// </summary>
        private bool _watcherReady;

        /// <summary>
        /// Each Bind method calls Cfg, which throws until SetupServerSync has run.
        /// BindStructuresDamage also deletes a removed key from the 17 section.
        /// </summary>
        private void BindConfig()
        {
            BindGeneral();
            BindMapPins();
            BindJoinMessage();
            BindPlants();
            BindFactionRemap();
            BindTrash();
            BindFloatItems();
            BindClockHud();
            BindAutoPickupRange();
            BindComfortRange();
            BindSkillDeathLoss();
            BindSkillGain();
            BindBossAltarsProtection();
            BindProtectedAreaObjects();
            BindSmallStatusEffect();
            BindWorkbench();
            BindStructures();
            BindVehicles();
            BindStructuresDamage();
            BindPlayerTuning();
            BindDayCycle();
            BindSeedPrivacy();
        }

        private void BindGeneral()
        {
            // Cfg defaults synced to true, so this and any call without a fifth argument is
            // controlled by the server.
            CE_AdminBypass = Cfg("01 - General", "01.01 - AdminBypass", true, "If true, admins bypass supported Tweaks restrictions.");
        }

        private void BindMapPins()
        {
            CE_ForcePlayerPins_Enabled = Cfg("02 - MapPins", "02.01 - ForceAllPlayersVisible", false,
                "Forces players to keep their public map position enabled.");
        }

        private void BindJoinMessage()
        {
            CE_JoinMessage_Enabled = Cfg("03 - JoinMessage", "03.01 - Enabled", false, "Enables the join message.");
            CE_JoinMessage_Text = Cfg("03 - JoinMessage", "03.02 - Text", "A player has arrived.", "Join message text.");
        }

        private void BindPlants()
        {
            CE_Plants_IgnoreBiome = Cfg("04 - Plants", "04.01 - IgnoreBiome", true,
                "Allows planting and growing crops and saplings in any biome.");
        }

        private void BindFactionRemap()
        {
            CE_AllFaction_Enabled = Cfg("05 - FactionRemap", "05.01 - Enabled", false, "Enables faction remapping for creatures.");
            CE_AllFaction_AnimalsVeg = Cfg("05 - FactionRemap", "05.02 - AnimalsVegToFaction", Character.Faction.AnimalsVeg, "Faction used for passive wildlife.");
            CE_AllFaction_ForestMonsters = Cfg("05 - FactionRemap", "05.03 - ForestMonstersToFaction", Character.Faction.ForestMonsters, "Faction used for Black Forest creatures.");
            CE_AllFaction_Undead = Cfg("05 - FactionRemap", "05.04 - UndeadToFaction", Character.Faction.Undead, "Faction used for undead creatures.");
            CE_AllFaction_Demon = Cfg("05 - FactionRemap", "05.05 - DemonToFaction", Character.Faction.Demon, "Faction used for Demon creatures.");
            CE_AllFaction_MountainMonsters = Cfg("05 - FactionRemap", "05.06 - MountainMonstersToFaction", Character.Faction.MountainMonsters, "Faction used for Mountain creatures.");
            CE_AllFaction_SeaMonsters = Cfg("05 - FactionRemap", "05.07 - SeaMonstersToFaction", Character.Faction.SeaMonsters, "Faction used for ocean creatures.");
            CE_AllFaction_PlainsMonsters = Cfg("05 - FactionRemap", "05.08 - PlainsMonstersToFaction", Character.Faction.PlainsMonsters, "Faction used for Plains creatures.");
            CE_AllFaction_Boss = Cfg("05 - FactionRemap", "05.09 - BossToFaction", Character.Faction.Boss, "Faction used for bosses.");
            CE_AllFaction_MistlandsMonsters = Cfg("05 - FactionRemap", "05.10 - MistlandsMonstersToFaction", Character.Faction.MistlandsMonsters, "Faction used for Mistlands creatures.");
            CE_AllFaction_DeepNorth = Cfg("05 - FactionRemap", "05.11 - DeepNorthToFaction", Character.Faction.DeepNorth, "Faction used for Deep North creatures.");
        }

        private void BindTrash()
        {
            CE_TrashOnDel_Enabled = Cfg("06 - Trash", "06.01 - DeleteWithDelKey", true, "Allows deleting the dragged item using a key.");
            // Passing false keeps the key local: ServerSync registers the entry but does not
            // overwrite it from the server.
            CE_TrashOnDel_Key = Cfg("06 - Trash", "06.02 - DeleteKey", KeyCode.Delete, "Key used to delete the dragged item.", false);
            CE_TrashOnDel_Confirm = Cfg("06 - Trash", "06.03 - ConfirmDelete", false, "Asks for confirmation before deleting.", false);
            CE_TrashOnDel_AllowHotbar = Cfg("06 - Trash", "06.04 - AllowDeleteHotbar", false, "Allows deleting items from the hotbar.");
        }

        private void BindFloatItems()
        {
            CE_FloatItems_Enabled = Cfg("07 - FloatItems", "07.01 - Enabled", true, "Makes dropped items float in water.");
        }

        private void BindClockHud()
        {
            CE_ClockHud_Enabled = Cfg("08 - ClockHud", "08.01 - Enabled", true, "Shows a simple clock at the top center of the screen.");

            CE_ClockHud_ShowDay = Cfg("08 - ClockHud", "08.02 - ShowDay", true, "Shows the in-game day number.", false);
            CE_ClockHud_ShowGameTime = Cfg("08 - ClockHud", "08.03 - ShowGameTime", true, "Shows the in-game time.", false);
            CE_ClockHud_ShowRealTime = Cfg("08 - ClockHud", "08.04 - ShowRealTime", true, "Shows the real (system) time.", false);

            // BepInEx clamps values outside 10–48 to the nearest bound, so a saved 60 loads as 48.
            CE_ClockHud_FontSize = Cfg("08 - ClockHud", "08.05 - FontSize", 28, "Clock font size.",
                false, new AcceptableValueRange<int>(10, 48));

            // remove obsolete settings from existing configs
            foreach (string removedKey in new[] { "08.09 - ColorDay", "08.10 - ColorGameTime", "08.11 - ColorRealTime" })
                ReadRemovedValue("08 - ClockHud", removedKey, string.Empty);

            // Key numbers 08.06 to 08.11 are skipped here; 08.09 to 08.11 are the colour keys
            // removed just above.
            CE_ClockHud_ShowIcon = Cfg("08 - ClockHud", "08.12 - ShowIcon", true, "Shows the day/night icon.", false);
            CE_ClockHud_IconSize = Cfg("08 - ClockHud", "08.13 - IconSize", 34f, "Day/Night icon size in pixels.", false, new AcceptableValueRange<float>(8f, 128f));
        }

        /// <summary>
        /// Passed as the tag of the lock entry's ConfigDescription; configuration manager tools
        /// that read this attribute type hide an entry whose Browsable is false.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Defaults to false, so the single use in SetupServerSync hides the entry even without
            /// setting the field.
            /// </summary>
            public bool? Browsable = false;
        }

        private void BindAutoPickupRange()
        {
            // Allowed range is 0 to 50 metres, inclusive.
            CE_AutoPickupRange = Cfg("09 - AutoPickupRange", "09.01 - Range", 6f, "Auto-pickup radius (meters). Vanilla is 2.", true, new AcceptableValueRange<float>(0f, 50f));
        }

        private void BindComfortRange()
        {
            CE_ComfortRange_Enabled = Cfg("10 - ComfortRange", "10.01 - Enabled", true, "Enable global comfort search radius override.");
            CE_ComfortRange_Radius = Cfg("10 - ComfortRange", "10.02 - Radius", 25f, "Comfort search radius (meters). Vanilla is 10.", true, new AcceptableValueRange<float>(1f, 100f));
        }

        private void BindSkillDeathLoss()
        {
            // Only the enabled state and the factor are stored here; how they combine with world
            // modifiers is handled elsewhere.
            CE_SkillDeathLoss_Enabled = Cfg("11 - SkillDeathLoss", "11.01 - Enabled", true, "If true, replaces the vanilla death skill loss factor. World modifiers (skill reduction rate / skill reset on death) are still respected.");

            CE_SkillDeathLoss_Factor = Cfg("11 - SkillDeathLoss", "11.02 - LossFactor", 0.05f, "Fraction of each skill level lost on death (0 to 1), multiplied by the world skill reduction modifier. Vanilla is 0.05 (5%). Set 0 to disable skill loss.", true, new AcceptableValueRange<float>(0f, 1f));
        }

        private void BindSkillGain()
        {
            // Clearing first means a second call rebuilds the map instead of keeping entries from
            // an earlier pass.
            CE_SkillGain.Clear();

            for (int i = 0; i < SkillGainDefinitions.Length; i++)
            {
                var skill = SkillGainDefinitions[i];
                // The index is formatted to two digits: i = 0 gives "12.01 - Swords" and i = 10
                // gives "12.11 - ElementalMagic".
                string order = $"12.{i + 1:00} - {skill.Key}";

                // A default of 1 keeps vanilla gain; the range permits 0 to block gain and at most
                // 10 times the normal rate.
                CE_SkillGain[skill.Id] = Cfg("12 - SkillGain", order, 1f, $"Skill gain multiplier for {skill.Label}. Example: 0.75 = 75% of vanilla gain.", true, new AcceptableValueRange<float>(0f, 10f));
            }
        }

        private void BindBossAltarsProtection()
        {
            CE_BossAltarsProtection_Enabled = Cfg("13 - AltarsProtection", "13.01 - BossAltarsProtectionEnabled", true, "Enables protection around boss altars for building and terrain modification.");
            // Synced, so server and clients use the same radius.
            CE_BossAltarsProtection_Radius = Cfg("13 - AltarsProtection", "13.02 - BossAltarsProtectionRadius", 50f, "Protection radius around boss altars for building and terrain modification.", true, new AcceptableValueRange<float>(0f, 500f));
        }

        private void BindProtectedAreaObjects()
        {
            CE_ProtectedAreaObjects_Enabled = Cfg("14 - ProtectedAreaObjects", "14.01 - Enabled", true, "Enable protection around configured locations and vegetation/object prefabs.");
            CE_ProtectedAreaObjects_Radius = Cfg("14 - ProtectedAreaObjects", "14.02 - Radius", 25f, "Protection radius around configured locations and vegetation/object prefabs.", true, new AcceptableValueRange<float>(0f, 500f));
            // Both lists default to empty and are stored as single strings; the description says
            // they are comma-separated.
            CE_ProtectedAreaObjects_Locations = Cfg("14 - ProtectedAreaObjects", "14.03 - Locations", "", "Comma-separated Location names protected against building and terrain editing.\nExample: SunkenCrypt4,Crypt2,Crypt3,Crypt4,TrollCave02,MountainCave02,GoblinCamp2,Mistlands_Excavation1");
            CE_ProtectedAreaObjects_Vegetations = Cfg("14 - ProtectedAreaObjects", "14.04 - Vegetations", "", "Comma-separated vegetation/object prefab names protected against building and terrain editing. Only prefabs with ZNetView are registered by this system.\nExample: rock4_copper,silvervein");
        }

        /// <summary>
        /// Written as an expression body; the result of the assignment is discarded.
        /// </summary>
        private void BindSmallStatusEffect() =>
            CE_SmallStatusEffect_Enabled = Cfg("15 - SmallStatusEffect", "15.01 - Enabled", true,
                "Enables compact status effect HUD layout.");

        private void BindWorkbench()
        {
            // Synced; unlike the radius entries it adds no change handler here.
            CE_Workbench_AutoRepair = Cfg("16 - Workbench", "16.01 - AutoRepair", false,
                "Automatically repairs eligible inventory items when opening a crafting station. Uses the station's normal repair requirements and plays the repair effect once.");
            // The lower bound of 6 is the smallest radius allowed here.
            CE_Workbench_BuildRadius = Cfg("16 - Workbench", "16.02 - BuildRadius", 20f,
                "Base construction radius in meters for crafting stations. Extra range from station levels remains unchanged.",
                true, new AcceptableValueRange<float>(6f, 650f));
            CE_Workbench_PlayerBaseRadius = Cfg("16 - Workbench", "16.03 - PlayerBaseRadius", 20f,
                "Radius in meters of crafting stations' PlayerBase areas, which prevent normal enemy spawns. Does not change other base objects.",
                true, new AcceptableValueRange<float>(6f, 650f));
            CE_Workbench_IgnoreRoof = Cfg("16 - Workbench", "16.04 - IgnoreRoof", false,
                "Allows using crafting stations without a roof or shelter.");
            CE_Workbench_IgnoreFire = Cfg("16 - Workbench", "16.05 - IgnoreFire", false,
                "Allows using crafting stations without a nearby fire.");
            CE_Workbench_ExtensionRadius = Cfg("16 - Workbench", "16.06 - ExtensionRadius", 5f,
                "Maximum distance in meters between crafting stations and their upgrade extensions.",
                true, new AcceptableValueRange<float>(1f, 650f));
            // SettingChanged fires on edits made in game, on file reloads and on synced updates,
            // so station ranges are recomputed without a restart.
            CE_Workbench_BuildRadius.SettingChanged += (_, _) => CraftingStations.RefreshRanges();
            CE_Workbench_PlayerBaseRadius.SettingChanged += (_, _) => CraftingStations.RefreshRanges();
            CE_Workbench_ExtensionRadius.SettingChanged += (_, _) => CraftingStations.RefreshRanges();
        }

        private void BindStructures()
        {
            CE_Structures_Enabled = Cfg("17 - Structures", "17.01 - Enabled", false,
                "Enables structural support adjustments in this section. Damage and vehicle settings are independent.");
            CE_Structures_IgnoreSupport = Cfg("17 - Structures", "17.02 - IgnoreSupport", false,
                "Allows pieces to remain standing without structural support, including floating buildings. Does not prevent attack or weather damage.");
            // The array index sets each key number, so this order must not change once configs
            // exist.
            var materials = new[]
            {
                (MaterialType.Wood, "Wood"),
                (MaterialType.Stone, "Stone"),
                (MaterialType.Iron, "Iron"),
                (MaterialType.HardWood, "HardWood"),
                (MaterialType.Marble, "Marble"),
                (MaterialType.Ashstone, "Ashstone"),
                (MaterialType.Ancient, "Ancient"),
                (MaterialType.Ice, "Ice"),
                (MaterialType.Timberwood, "Timberwood")
            };
            // The loop counter sets both the key number and the order of the dictionary inserts.
            for (int i = 0; i < materials.Length; i++)
            {
                var (type, name) = materials[i];
                // Numbering starts at 17.04 because 17.01 and 17.02 are used above and 17.03 is a
                // removed key: Wood becomes "17.04 - WoodSupportLossReduction" and Timberwood
                // "17.12 - TimberwoodSupportLossReduction". 0 keeps vanilla values.
                CE_StructureSupportLoss[type] = Cfg("17 - Structures", $"17.{i + 4:00} - {name}SupportLossReduction",
                    0f, $"Percentage reduction of horizontal and vertical support loss for {name}. 0 keeps vanilla values; 100 removes loss over distance but still requires support unless IgnoreSupport is enabled.", true,
                    new AcceptableValueRange<float>(0f, 100f));
            }
        }

        private void BindVehicles()
        {
            // All four vehicle switches default to false, so vehicles take normal damage until
            // configured.
            CE_Vehicles_PreventBoatDamage = Cfg("18 - Vehicles", "18.01 - PreventBoatDamage", false,
                "Prevents WearNTear damage to boats, including hits, collisions and wear. Also applies to modded boats using Ship.");
            CE_Vehicles_PreventBoatWaterDamage = Cfg("18 - Vehicles", "18.02 - PreventBoatWaterDamage", false,
                "Prevents boat water-impact damage and wear from submersion. Other damage remains enabled unless PreventBoatDamage is on.");
            CE_Vehicles_PreventCartDamage = Cfg("18 - Vehicles", "18.03 - PreventCartDamage", false,
                "Prevents WearNTear damage to carts, including hits and wear. Also applies to modded carts using Vagon.");
            CE_Vehicles_PreventCartWaterDamage = Cfg("18 - Vehicles", "18.04 - PreventCartWaterDamage", false,
                "Prevents cart wear caused by submersion. Rain, hits and other damage remain enabled unless PreventCartDamage is on.");
        }

        private void BindStructuresDamage()
        {
            // The returned values are discarded; these calls only consume and delete keys from
            // sections that no longer exist, so the save in Awake drops them.
            ReadRemovedValue("17 - Structures", "17.03 - PreventHitDamage", false);
            foreach (string key in new[] { "19.01 - PreventRainAndWaterWear", "19.02 - CustomRain" })
                ReadRemovedValue("19 - WeatherDamage", key, false);
            foreach (string key in new[] { "19.03 - DamagePercent", "19.04 - IntervalSeconds", "19.05 - MinimumHealthPercent" })
                ReadRemovedValue("19 - WeatherDamage", key, 0f);
            // Defaults to true, so building protection is active on a fresh config.
            CE_StructuresDamage_Enabled = Cfg("19 - StructuresDamage", "19.01 - Enabled", true,
                "Enables the building damage controls below. Structural support and vehicles use their own settings.");
            CE_StructuresDamage_PreventRainDamage = Cfg("19 - StructuresDamage", "19.02 - PreventRainDamage", true,
                "Prevents normal rain wear on buildings placed by players. Requires Enabled.");
            CE_StructuresDamage_PreventWaterDamage = Cfg("19 - StructuresDamage", "19.03 - PreventWaterDamage", true,
                "Prevents submersion wear on buildings placed by players. Requires Enabled.");
            CE_StructuresDamage_PreventPlayerDamage = Cfg("19 - StructuresDamage", "19.04 - PreventPlayerDamage", true,
                "Enables player damage reduction on buildings placed by players, including attacks by the creator. Requires Enabled.");
            CE_StructuresDamage_PreventCreatureDamage = Cfg("19 - StructuresDamage", "19.05 - PreventCreatureDamage", true,
                "Enables wild creature damage reduction on buildings placed by players. Tamed creatures use their own setting. Requires Enabled.");
            // The tamed-creature switch and the three reduction entries use keys 19.11 to 19.14 so
            // that the older 19.06 to 19.10 keys keep their numbers.
            CE_StructuresDamage_PreventTamedDamage = Cfg("19 - StructuresDamage", "19.11 - PreventTamedDamage", true,
                "Enables tamed creature damage reduction on buildings placed by players. Requires Enabled.");
            CE_StructuresDamage_PlayerReduction = Cfg("19 - StructuresDamage", "19.12 - PlayerDamageReduction", 100f,
                "Player damage reduction percentage, including the creator: 0 keeps normal damage; 100 blocks the attack. Requires Enabled and PreventPlayerDamage.",
                true, new AcceptableValueRange<float>(0f, 100f));
            CE_StructuresDamage_CreatureReduction = Cfg("19 - StructuresDamage", "19.13 - CreatureDamageReduction", 100f,
                "Wild creature damage reduction percentage: 0 keeps normal damage; 100 blocks the attack. Requires Enabled and PreventCreatureDamage.",
                true, new AcceptableValueRange<float>(0f, 100f));
            CE_StructuresDamage_TamedReduction = Cfg("19 - StructuresDamage", "19.14 - TamedDamageReduction", 100f,
                "Tamed creature damage reduction percentage: 0 keeps normal damage; 100 blocks the attack. Requires Enabled and PreventTamedDamage.",
                true, new AcceptableValueRange<float>(0f, 100f));
            // Key numbers follow the key strings, not the order of the Bind calls.
            CE_StructuresDamage_PreventSnowDamage = Cfg("19 - StructuresDamage", "19.06 - PreventSnowDamage", true,
                "Prevents accumulated snow damage to buildings placed by players, including when world rules enable snow damage for all materials. Snow visuals and structural support remain active. Requires Enabled.");
            CE_StructuresDamage_PreventAshlandsDamage = Cfg("19 - StructuresDamage", "19.07 - PreventAshlandsDamage", true,
                "Prevents environmental heat and lava damage to buildings placed by players in the Ashlands. Creature and player attacks use their own settings. Requires Enabled.");
            CE_StructuresDamage_PreventFireDamage = Cfg("19 - StructuresDamage", "19.08 - PreventFireDamage", true,
                "Prevents fire damage without an identified attacker to buildings placed by players. Other damage in the same hit remains active. Fire attacks from players or creatures use their own settings. Requires Enabled.");
            CE_StructuresDamage_PreventImpactDamage = Cfg("19 - StructuresDamage", "19.09 - PreventImpactDamage", true,
                "Prevents impacts from objects and mechanisms without an identified attacker, including vehicles, stalactites, turrets, catapults and drawbridges, from damaging buildings placed by players. Trees use PreventTreeDamage. Requires Enabled.");
            CE_StructuresDamage_PreventTreeDamage = Cfg("19 - StructuresDamage", "19.10 - PreventTreeDamage", true,
                "Prevents falling trees and rolling logs from damaging buildings placed by players. Requires Enabled.");
        }

        private void BindSeedPrivacy()
        {
            // Off by default; the other three switches only take effect once this is enabled.
            CE_SeedPrivacy_Enabled = Cfg("25 - SeedPrivacy", "25.01 - Enabled", false,
                "Enables the seed privacy controls below. These reduce exposure; clients still receive seed data required to generate the world.");
            CE_SeedPrivacy_AdminBypass = Cfg("25 - SeedPrivacy", "25.02 - AdminBypass", true,
                "Allows server administrators and the host to execute printseeds when its block is active. Independent of the general AdminBypass setting. Does not bypass PlayFab seed hiding.");
            CE_SeedPrivacy_BlockPrintSeeds = Cfg("25 - SeedPrivacy", "25.03 - BlockPrintSeeds", true,
                "Blocks execution of printseeds, which displays the world and loaded dungeon seeds. Administrators and the host can bypass this with AdminBypass. Requires Enabled.");
            CE_SeedPrivacy_HideSeedInPlayFab = Cfg("25 - SeedPrivacy", "25.04 - HideSeedInPlayFab", true,
                "Replaces the seed exposed in PlayFab/crossplay lobby metadata with Hidden. Applies when the lobby is created or refreshed; restart the server to apply immediately to an existing listing. Does not change world generation or connection data. Requires Enabled.");
        }

        private void BindDayCycle()
        {
            // Changing either entry calls DayCycle.Refresh.
            CE_DayCycle_Enabled = Cfg("24 - DayCycle", "24.01 - Enabled", false,
                "Enables custom day/night cycle duration. Changes apply immediately. Disabling restores the previous duration. Changing duration recalculates the displayed world day and time.");
            // The lower bound 0.01 keeps the rate positive, so a cycle can be at most 100 times
            // longer; 0.5 makes it twice as long.
            CE_DayCycle_DayRate = Cfg("24 - DayCycle", "24.02 - DayRate", 1f,
                "Day/night cycle speed relative to the original duration: 1 keeps it unchanged, 0.5 doubles its duration, 0.25 quadruples it. Preserves the day/night proportion. Requires Enabled.",
                true, new AcceptableValueRange<float>(0.01f, 1f));
            CE_DayCycle_Enabled.SettingChanged += (_, _) => DayCycle.Refresh();
            CE_DayCycle_DayRate.SettingChanged += (_, _) => DayCycle.Refresh();
        }

        private void BindPlayerTuning()
        {
            // Each old value is read and its key deleted, then passed as the default of the new
            // entry. A value set under the old key therefore carries over, and without one the
            // fallback shown here becomes the default.
            bool defaultPlayerBaseEnabled = ReadRemovedValue("20 - PlayerBase", "20.01 - Enabled", false);
            float defaultPlayerHealth = ReadRemovedValue("20 - PlayerBase", "20.02 - Health", 25f);
            float defaultPlayerStamina = ReadRemovedValue("20 - PlayerBase", "20.03 - Stamina", 50f);
            float defaultPlayerEitr = ReadRemovedValue("20 - PlayerBase", "20.04 - Eitr", 0f);
            float defaultPlayerCarryWeight = ReadRemovedValue("20 - PlayerBase", "20.05 - CarryWeight", 300f);
            float defaultMegingjordBonus = ReadRemovedValue("20 - PlayerBase", "20.06 - MegingjordBonus", 150f);
            // The section name changes to "20 - HealthAndWeight", so the new "20.01 - Enabled"
            // does not collide with the old key removed just above.
            CE_PlayerBase_Enabled = Cfg("20 - HealthAndWeight", "20.01 - Enabled",
                defaultPlayerBaseEnabled,
                "Enables base health, carry capacity and Megingjord settings. Food and other equipment bonuses remain additive. Disabling restores previous base values.");
            // Synced and clamped to 1–100000, so base health can never be set to 0.
            CE_PlayerBase_Health = Cfg("20 - HealthAndWeight", "20.02 - Health", defaultPlayerHealth,
                "Base health before food bonuses.", true, new AcceptableValueRange<float>(1f, 100000f));
            CE_PlayerBase_CarryWeight = Cfg("20 - HealthAndWeight", "20.03 - CarryWeight", defaultPlayerCarryWeight,
                "Base carry capacity before status effects and the world's carry-weight modifier.", true, new AcceptableValueRange<float>(0f, 100000f));
            CE_PlayerBase_MegingjordBonus = Cfg("20 - HealthAndWeight", "20.04 - MegingjordBonus", defaultMegingjordBonus,
                "Carry capacity granted by Megingjord's equip effect. Other carry-weight effects remain unchanged.", true, new AcceptableValueRange<float>(0f, 100000f));

            // Same migration for eitr; the old key numbers differ from the new ones, which is why
            // each one is read by its old name.
            bool defaultEitrEnabled = ReadRemovedValue("21 - Eitr", "21.01 - Enabled", false);
            float defaultEitrRegen = ReadRemovedValue("21 - Eitr", "21.02 - RegenPerSecond", 5f);
            float defaultEitrDelay = ReadRemovedValue("21 - Eitr", "21.03 - RegenDelaySeconds", 1f);
            // Turns on if the old eitr switch was on, or the old player-base switch was on with a
            // base eitr above 0. For example, old Enabled true with Eitr 30 gives true, but Eitr 0
            // gives false. The key matches one just removed, so it is bound again with the
            // migrated default.
            CE_Eitr_Enabled = Cfg("21 - Eitr", "21.01 - Enabled",
                defaultEitrEnabled || (defaultPlayerBaseEnabled && defaultPlayerEitr > 0f),
                "Enables base eitr and regeneration settings. Food and status-effect bonuses remain active. Disabling restores previous rates and removes this base eitr bonus.");
            // Defaults to the old player-base eitr, which falls back to 0.
            CE_Eitr_Base = Cfg("21 - Eitr", "21.02 - Eitr", defaultPlayerEitr, "Base eitr added to food bonuses.", true, new AcceptableValueRange<float>(0f, 100000f));
            CE_Eitr_Regen = Cfg("21 - Eitr", "21.03 - RegenPerSecond", defaultEitrRegen,
                "Base eitr regeneration per second before modifiers.", true, new AcceptableValueRange<float>(0f, 1000f));
            CE_Eitr_RegenDelay = Cfg("21 - Eitr", "21.04 - RegenDelaySeconds", defaultEitrDelay,
                "Delay before eitr regeneration starts.", true, new AcceptableValueRange<float>(0f, 300f));

            // The old stamina regen and delay used keys 22.09 and 22.10; the new entries move them
            // to 22.03 and 22.04.
            bool defaultStaminaEnabled = ReadRemovedValue("22 - Stamina", "22.01 - Enabled", false);
            float defaultStaminaRegen = ReadRemovedValue("22 - Stamina", "22.09 - RegenPerSecond", 5f);
            float defaultStaminaDelay = ReadRemovedValue("22 - Stamina", "22.10 - RegenDelaySeconds", 1f);
            // The old drain and cost keys have no successors; reading them only deletes them from
            // the file.
            foreach (string key in new[] { "22.02 - RunDrain", "22.03 - JumpCost", "22.04 - DodgeCost",
                "22.05 - SneakDrain", "22.06 - SwimMinSkillDrain", "22.07 - SwimMaxSkillDrain",
                "22.08 - EncumberedDrain" })
                ReadRemovedValue("22 - Stamina", key, 0f);
            // Also turns on when only the old player-base switch was on, since base stamina used
            // to live in that section.
            CE_Stamina_Enabled = Cfg("22 - Stamina", "22.01 - Enabled", defaultStaminaEnabled || defaultPlayerBaseEnabled,
                "Enables base stamina and regeneration settings. Food and status-effect bonuses remain active. Disabling restores previous base stamina and rates.");
            CE_Stamina_Base = Cfg("22 - Stamina", "22.02 - Stamina", defaultPlayerStamina,
                "Base stamina before food bonuses.", true, new AcceptableValueRange<float>(1f, 100000f));
            CE_Stamina_Regen = Cfg("22 - Stamina", "22.03 - RegenPerSecond", defaultStaminaRegen,
                "Base stamina regeneration per second. Vanilla food, maximum-stamina and status-effect modifiers remain active.", true, new AcceptableValueRange<float>(0f, 1000f));
            CE_Stamina_RegenDelay = Cfg("22 - Stamina", "22.04 - RegenDelaySeconds", defaultStaminaDelay,
                "Delay before stamina regeneration starts.", true, new AcceptableValueRange<float>(0f, 300f));

            // Not migrated; these entries start from fixed defaults of 5 metres.
            CE_PlayerReach_Enabled = Cfg("23 - PlayerReach", "23.01 - Enabled", false,
                "Enables player placement and interaction distances. Station construction radii are separate. Disabling restores previous values.");
            CE_PlayerReach_BuildDistance = Cfg("23 - PlayerReach", "23.02 - BuildDistance", 5f,
                "Maximum placement distance in meters from the player. Does not expand crafting station coverage or bypass protected areas.", true, new AcceptableValueRange<float>(1f, 100f));
            CE_PlayerReach_InteractDistance = Cfg("23 - PlayerReach", "23.03 - InteractDistance", 5f,
                "Maximum interaction distance in meters. Containers remain open within at least this distance; access restrictions remain active.", true, new AcceptableValueRange<float>(1f, 100f));

            // Two loops are needed because the bool and float entries are different generic types.
            // Every entry, including each Enabled switch, calls PlayerTuning.RefreshPlayers when
            // changed.
            foreach (ConfigEntry<bool> entry in new[] { CE_PlayerBase_Enabled, CE_Eitr_Enabled, CE_Stamina_Enabled, CE_PlayerReach_Enabled })
                entry.SettingChanged += (_, _) => PlayerTuning.RefreshPlayers();
            foreach (ConfigEntry<float> entry in new[] { CE_PlayerBase_Health, CE_PlayerBase_CarryWeight, CE_PlayerBase_MegingjordBonus, CE_Eitr_Base, CE_Eitr_Regen, CE_Eitr_RegenDelay, CE_Stamina_Base, CE_Stamina_Regen, CE_Stamina_RegenDelay, CE_PlayerReach_BuildDistance, CE_PlayerReach_InteractDistance })
                entry.SettingChanged += (_, _) => PlayerTuning.RefreshPlayers();
        }

        /// <summary>
        /// Config.Bind returns the value stored in the file, or the fallback if the key is absent.
        /// Config.Remove then drops the definition so the next save leaves it out. This only
        /// deletes the key because Awake saves after binding.
        /// </summary>
        private T ReadRemovedValue<T>(string section, string key, T fallback)
        {
            // The fallback also sets the type used to read the stored string, so it must match the
            // type the old key held.
            T value = Config.Bind(section, key, fallback).Value;
            Config.Remove(new ConfigDefinition(section, key));
            return value;
        }

        internal static bool IsLocalPlayerAdmin()
        {
            // The null check lets the function return false if it is called before SetupServerSync
            // has run.
            return ConfigSync != null && ConfigSync.IsAdmin;
        }

        /// <summary>
        /// Both the setting and admin status are required; with the setting off, admins face the
        /// same restrictions as others.
        /// </summary>
        internal static bool IsAdminBypassActive() => CE_AdminBypass.Value && IsLocalPlayerAdmin();

        private void Awake()
        {
            // Set before anything else so binding and initialization can log.
            Log = Logger;
            LocalizationManager.Localizer.Load();
            // With saving paused, the many Bind calls and the key removals do not each rewrite the
            // file; the finally block restores the earlier flag even if binding throws, and one
            // Save follows.
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Must precede BindConfig because Cfg throws while ConfigSync is null.
                SetupServerSync();
                BindConfig();
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnConfigSet;
            }
            // This single save writes the migrated defaults and removes the deleted keys; it is
            // skipped if binding throws.
            Config.Save();

            // Called after binding so these classes can read the static entries, and before
            // patching.
            SkillGain.Initialize();
            FactionRemap.Initialize();
            ForcePlayerPins.Initialize();
            ProtectedZoneObjects.Initialize();

            // Applies every Harmony patch class in this assembly.
            _harmony.PatchAll();
            // Started last so a file event cannot trigger a reload before settings are bound.
            SetupConfigWatcher();
        }

        private void OnDestroy()
        {
            // The watcher is disposed first so a reload cannot run while patches and player state
            // are being undone.
            DisposeConfigWatcher();
            _harmony.UnpatchSelf();
            // Restoring players and the day cycle after unpatching puts back the values those
            // features replaced.
            PlayerTuning.RestoreAll();
            DayCycle.Restore();
        }

        private void SetupServerSync()
        {
            // Current and minimum versions are the same string, so ServerSync only accepts peers
            // running this exact plugin version, and ModRequired makes the plugin mandatory.
            ConfigSync = new ConfigSync(Info.Metadata.GUID)
            {
                DisplayName = Info.Metadata.Name,
                CurrentVersion = Info.Metadata.Version.ToString(),
                MinimumRequiredVersion = Info.Metadata.Version.ToString(),
                ModRequired = true
            };

            // Defaults to true, so the server locks synced entries unless an admin turns this off;
            // the attributes tag hides it from configuration manager tools.
            _serverConfigLocked = Config.Bind("01 - General", "LockConfiguration", true,
                new ConfigDescription("If true, the server locks synchronized configs.",
                    null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
        }

        /// <summary>
        /// Every synced or local setting is created here: the entry is bound, given a description
        /// suffix and registered with ServerSync. For example, "Enables the join message." is
        /// stored as "Enables the join message. [Synced with Server]".
        /// </summary>
        private ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue, string description,
            bool synced = true, AcceptableValueBase? acceptableValues = null)
        {
            // Binding before SetupServerSync would leave an entry unregistered, so the call fails
            // loudly instead.
            if (ConfigSync == null) throw new InvalidOperationException("ServerSync has not been initialized.");

            string extra = synced ? " [Synced with Server]" : " [Not Synced with Server]";
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue,
                new ConfigDescription(description + extra, acceptableValues));
            // Unsynced entries are still registered, but with SynchronizedConfig set to false
            // ServerSync leaves their local value alone.
            ConfigSync.AddConfigEntry(entry).SynchronizedConfig = synced;
            return entry;
        }

        private void SetupConfigWatcher()
        {
            try
            {
                DisposeConfigWatcher();
                // Watches only the config file's own name in its directory. Including FileName in
                // the filter also reports renames, so an editor that saves by replacing the file
                // still triggers a reload.
                _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath),
                    Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
                // Errors are only logged; the watcher is not restarted, so later edits may go
                // unnoticed until the next start.
                _configWatcher.Error += (_, args) => Log.LogWarning($"Configuration watcher failed: {args.GetException()}");
                // Set before raising is enabled so the very first event is not ignored.
                _watcherReady = true;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                // Cleans up a watcher left half-built by the failure, so the plugin keeps running
                // without automatic reload.
                DisposeConfigWatcher();
                Log.LogWarning($"Automatic configuration reload is unavailable: {exception}");
            }
        }

        private void DisposeConfigWatcher()
        {
            // Clearing both flags stops any running coroutine at its next check and lets a future
            // watcher schedule reloads.
            _watcherReady = false;
            _reloadScheduled = false;
            if (_configWatcher == null) return;
            _configWatcher.EnableRaisingEvents = false;
            _configWatcher.Dispose();
            _configWatcher = null;
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            // Ignores events that arrive after disposal begins.
            if (!_watcherReady) return;
            // Every event pushes the quiet period forward, even when a reload is already pending.
            _lastConfigWrite = Stopwatch.GetTimestamp();
            // Only the first event of a burst starts a coroutine; later ones only move the
            // timestamp.
            if (_reloadScheduled) return;
            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        /// <summary>
        /// Each attempt waits until 0.75 seconds pass without events. An edit at t = 0 followed by
        /// another write at t = 0.5 reloads at about t = 1.25. A failed attempt resets the
        /// timestamp, so attempts are at least 0.75 seconds apart. The finally block clears the
        /// pending flag, so the next change can schedule a new reload.
        /// </summary>
        private IEnumerator ReloadConfigAfterQuietPeriod()
        {
            try
            {
                for (int attempt = 1; attempt <= ConfigReloadAttempts && _watcherReady; attempt++)
                {
                    // Require a short interval of quiet so multi-entry edits are applied as one change.
                    while (_watcherReady && SecondsSinceLastWrite() < ConfigReloadQuietSeconds) yield return null;
                    // Stops without reloading if the watcher was disposed during the wait.
                    if (!_watcherReady) yield break;
                    // A true result ends the loop after success, a logged final I/O failure or a
                    // logged non-I/O error.
                    if (TryReloadConfig(attempt)) yield break;
                    _lastConfigWrite = Stopwatch.GetTimestamp();
                }
            }
            finally { _reloadScheduled = false; }
        }

        /// <summary>
        /// Saving is paused during Config.Reload so SettingChanged handlers run by the reload
        /// cannot write the file back, which would raise another watcher event. Returns false only
        /// for an IOException on an attempt before the last, which lets the caller retry.
        /// </summary>
        private bool TryReloadConfig(int attempt)
        {
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                Config.Reload();
                return true;
            }
            catch (IOException exception)
            {
                // On the last attempt the I/O failure is logged and true is returned so the
                // coroutine stops.
                if (attempt >= ConfigReloadAttempts)
                {
                    Log.LogWarning($"Configuration could not be read after {ConfigReloadAttempts} attempts: {exception}");
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                // Errors other than IOException are not retried, since reading again would likely
                // fail the same way.
                Log.LogError($"Configuration reload failed: {exception}");
                return true;
            }
            finally { Config.SaveOnConfigSet = saveOnConfigSet; }
        }

        /// <summary>
        /// Stopwatch ticks divided by Stopwatch.Frequency give seconds: with a frequency of
        /// 10,000,000, a difference of 5,000,000 ticks is 0.5 seconds.
        /// </summary>
        private double SecondsSinceLastWrite() =>
            (double)(Stopwatch.GetTimestamp() - _lastConfigWrite) / Stopwatch.Frequency;
    }
}
