// Stand-in for Valheim's characters, players, skills, status effects and items (assembly_valheim, public as the
// publicised assembly is): plain bodies that do what their names say, so that a patch changes something one can see.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Interactable
{
    bool Interact(Player user, bool hold, bool alt);
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, DeepNorth
    }

    private static readonly List<Character> s_characters = new();
    public Faction m_faction = Faction.AnimalsVeg;
    public ZNetView m_nview = null!;
    public SEMan m_seman = null!;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan();
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public SEMan GetSEMan() => m_seman;
    public bool IsTamed() => m_nview.GetZDO()?.GetBool(ZDOVars.s_tamed) ?? false;
    public void SetTamed(bool tamed) => RPC_SetTamed(0L, tamed);
    public void RPC_SetTamed(long sender, bool tamed) => m_nview.GetZDO()!.Set(ZDOVars.s_tamed, tamed);
}

public class Player : Character
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated }

    public class Food
    {
        public float m_health, m_stamina, m_eitr;
    }

    public static Player? m_localPlayer;
    private static readonly List<Player> s_players = new();
    private static long s_nextPlayerId;

    public Inventory m_inventory = new();
    public Skills m_skills = null!;
    public List<Food> m_foods = new();
    public GameObject? m_placementGhost;
    public PlacementStatus m_placementStatus;
    public CraftingStation? m_currentStation;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f, m_staminaRegenDelay = 1f, m_eiterRegen = 5f, m_eitrRegenDelay = 1f;
    public float m_maxPlaceDistance = 5f, m_maxInteractDistance = 5f, m_autoPickupRange = 2f;
    public float m_stamina, m_eitr, m_staminaRegenTimer, m_eitrRegenTimer;

    public Player() => m_faction = Faction.Players;

    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        m_nview.GetZDO()!.Set(ZDOVars.s_playerID, ++s_nextPlayerId);
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview.GetZDO()!.GetLong(ZDOVars.s_playerID);
    public Inventory GetInventory() => m_inventory;
    public CraftingStation? GetCurrentCraftingStation() => m_currentStation;

    public void OnSpawned() => m_stamina = GetMaxStamina();

    public void Update()
    {
        if (this != m_localPlayer) return;
        UpdateStats(Time.deltaTime);
        AutoPickup(Time.deltaTime);
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }
    public float GetMaxStamina() { GetTotalFoodValue(out _, out float stamina, out _); return stamina; }
    public float GetMaxEitr() { GetTotalFoodValue(out _, out _, out float eitr); return eitr; }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public void UseStamina(float value)
    {
        m_stamina -= value;
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void UseEitr(float value)
    {
        m_eitr -= value;
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        m_eitrRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * dt);
        if (m_eitrRegenTimer <= 0f) m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + m_eiterRegen * dt);
    }

    public void AutoPickup(float dt)
    {
        foreach (ItemDrop drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange && m_inventory.AddItem(drop.m_itemData))
                Destroy(drop.gameObject);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || Vector3.Distance(go.transform.position, transform.position) > m_maxInteractDistance) return false;
        Interactable target = go.GetComponent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Vector3 point = m_placementGhost.transform.position;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (Vector3.Distance(point, transform.position) > m_maxPlaceDistance) m_placementStatus = PlacementStatus.Invalid;
        else if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(point) & piece.m_onlyInBiome) == 0)
            m_placementStatus = PlacementStatus.WrongBiome;
        else m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid) => m_placementGhost!.GetComponent<Piece>().SetInvalidPlacementHeightlight(!valid);

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid) return false;
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost!.transform.position, Quaternion.identity);
        placed.GetComponent<Piece>().m_creator = GetPlayerID();
        return true;
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        // The stand-in queues no equip actions, so none is left to remove.
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = false;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    public class Skill
    {
        public float m_level;
    }

    public readonly Dictionary<SkillType, Skill> m_skillData = new();
    public float m_DeathLowerFactor = 0.05f;

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill? skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        // The factor is added straight to the level here, capped at 100; in Valheim it feeds an
        // accumulator, and the level rises only once enough has built up.
        skill.m_level = Mathf.Min(100f, skill.m_level + factor);
    }

    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor * Game.m_skillReductionRate);

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values) skill.m_level -= skill.m_level * factor;
    }
}

public class StatusEffect : ScriptableObject
{
    public Sprite? m_icon;
    public int NameHash() => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
}

public class SE_Rested : SE_Stats
{
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(point, 10f, pieces);
        return pieces;
    }
}

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect is SE_Stats stats) limit += stats.m_addMaxCarryWeight;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB? instance;
    public List<StatusEffect> m_StatusEffects = new();

    public void Awake() => instance = this;
    public StatusEffect? GetStatusEffect(int nameHash) => m_StatusEffects.Find(e => e.NameHash() == nameHash);
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
    public int m_width = 8, m_height = 4;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Fills the first free slot, row by row; row 0 is the hotbar.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Items are never merged onto existing stacks here, unlike Valheim's inventory, which tops
        // up matching stacks before it takes a free slot.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    item.m_gridPos = new Vector2i(x, y);
                    m_inventory.Add(item);
                    return true;
                }
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public float m_maxDurability = 100f;
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public float GetMaxDurability() => m_shared.m_maxDurability;
        public Sprite? GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public ItemData m_itemData = new();
    public ZNetView? m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Floating : MonoBehaviour { }

public class Container : MonoBehaviour, Interactable
{
    public Inventory m_inventory = new();

    public bool Interact(Player user, bool hold, bool alt)
    {
        // This stub opens the container for any user, whereas Valheim's container also checks
        // private access and whether someone else already has it open.
        InventoryGui.instance!.Show(this, 1);
        return true;
    }
}
