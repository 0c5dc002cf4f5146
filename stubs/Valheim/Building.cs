// Stand-in for Valheim's building, damage, station, plant and terrain classes (assembly_valheim, public as the
// publicised assembly is): plain bodies that do what their names say, so that a patch changes something one can see.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    // The stand-in world: rings of biomes, each 1 km wide, around the centre.
    public static Biome FindBiome(Vector3 point)
    {
        // Biomes come from fixed distance rings in this stub; in Valheim, FindBiome asks the world
        // generator, so this layout says nothing about where real biomes lie.
        float distance = MathF.Sqrt(point.x * point.x + point.z * point.z);
        return distance < 1000f ? Biome.Meadows : distance < 2000f ? Biome.BlackForest : distance < 3000f ? Biome.Mountain
            : distance < 4000f ? Biome.Plains : Biome.AshLands;
    }
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new();
    public Heightmap.Biome m_onlyInBiome;
    public int m_comfort;
    public long m_creator;
    public bool m_invalidPlacementHighlight;

    public void Awake() => s_allPieces.Add(this);
    public void OnDestroy() => s_allPieces.Remove(this);
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;

    public static void GetAllComfortPiecesInRadius(Vector3 point, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, point) <= radius) pieces.Add(piece);
    }
}

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_fire;

    public void Modify(float multiplier)
    {
        m_damage *= multiplier;
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
        m_chop *= multiplier;
        m_fire *= multiplier;
    }

    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_fire;
}

public class HitData
{
    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();
    public void SetAttacker(Character attacker) => m_attacker = attacker.m_nview.GetZDO()!.m_uid;
    public Character? GetAttacker() => Character.GetAllCharacters().Find(c => c.m_nview.GetZDO()?.m_uid == m_attacker);
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Ice, Timberwood }

    // The heat of the Ashlands, a hit type that the plug-in names by its number.
    private const HitData.HitType AshlandsHeat = (HitData.HitType)22;
    private const float WaterLevel = 30f;

    public ZNetView m_nview = null!;
    public Piece m_piece = null!;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public float m_support = 100f;
    public bool m_rainWet;
    public bool m_ashDamageImmune;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public bool IsUnderWater() => transform.position.y < WaterLevel;
    public bool IsWet() => m_rainWet || IsUnderWater();

    public void UpdateWear(float time)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsWet()) ApplyDamage(1f, null);
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if (biome == Heightmap.Biome.Mountain) ApplyDamage(Game.instance!.m_snowDamage, null);
        if (biome == Heightmap.Biome.AshLands && !m_ashDamageImmune) ApplyDamage(5f, new HitData { m_hitType = AshlandsHeat });
        if (!HaveSupport()) ApplyDamage(m_health, null);
    }

    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        // Every material type gets the same support values in this stub, whereas Valheim's
        // WearNTear picks them by m_materialType, with stone and iron carrying far more support
        // than wood.
        maxSupport = 100f;
        minSupport = 10f;
        horizontalLoss = 0.15f;
        verticalLoss = 0.1f;
    }

    public bool HaveSupport()
    {
        GetMaterialProperties(out _, out float minSupport, out _, out _);
        return m_support >= minSupport;
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    public bool ApplyDamage(float damage, HitData? hitData)
    {
        if (m_health <= 0f) return false;
        m_health -= damage;
        return true;
    }
}

public class Ship : MonoBehaviour
{
    public float m_minWaterImpactForce = 2.5f;
    public float m_waterImpactDamage = 10f;

    public void UpdateWaterForce(float depth, float dt)
    {
        if (depth > m_minWaterImpactForce)
            GetComponent<WearNTear>().ApplyDamage(m_waterImpactDamage, new HitData { m_hitType = HitData.HitType.Boat });
    }
}

public class Vagon : MonoBehaviour { }

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32 }

    public static readonly List<EffectArea> s_allAreas = new();
    public Type m_type;

    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea? IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.Find(a => (a.m_type & type) != 0 && a.GetComponent<Collider>() is SphereCollider sphere &&
                             Vector3.Distance(a.transform.position, p) <= sphere.radius + radius);
}

public class EffectList
{
    public class EffectData
    {
        public GameObject? m_prefab;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        Array.ConvertAll(m_effectPrefabs, effect => UnityEngine.Object.Instantiate(effect.m_prefab!, basePos, baseRot));
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new();
    public float m_maxStationDistance = 5f;

    public void Awake() => m_allExtensions.Add(this);
    public void OnDestroy() => m_allExtensions.Remove(this);
}

public class CraftingStation : MonoBehaviour, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new();
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public GameObject? m_areaMarker;
    public Collider? m_effectAreaCollider;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public float m_updateExtensionTimer;
    public EffectList m_repairItemDoneEffects = new();
    public List<StationExtension> m_attachedExtensions = new();

    public void Start() => m_allStations.Add(this);
    public void OnDestroy() => m_allStations.Remove(this);
    public void Update() => m_updateExtensionTimer += Time.deltaTime;

    public List<StationExtension> GetExtensions()
    {
        if (m_updateExtensionTimer < 2f) return m_attachedExtensions;
        m_updateExtensionTimer = 0f;
        m_attachedExtensions = StationExtension.m_allExtensions.FindAll(e => Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);
        if (m_effectAreaCollider is SphereCollider area) area.radius = m_rangeBuild + m_attachedExtensions.Count * m_extraRangePerLevel;
        return m_attachedExtensions;
    }

    public bool CheckUsable(Player player, bool showMessage)
    {
        // A roof here is any piece within 2 m horizontally and more than 1 m higher, whereas
        // Valheim tests cover by casting rays around the station.
        bool roof = Piece.s_allPieces.Exists(p => Utils.DistanceXZ(p.transform.position, transform.position) < 2f && p.transform.position.y > transform.position.y + 1f);
        if (m_craftRequireRoof && !roof)
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
            return false;
        }
        if (m_craftRequireFire && EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0.25f) == null)
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    public bool Interact(Player user, bool hold, bool alt)
    {
        if (!CheckUsable(user, true)) return false;
        user.m_currentStation = this;
        InventoryGui.instance!.Show(null, 3);
        return true;
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome }

    public Heightmap.Biome m_biome;
    public float m_growRadius = 1f;
    public Status m_status;

    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 point = transform.position;
        // This stub never reports NoSun, whereas Valheim's plant also checks for open sky above
        // it.
        if ((Heightmap.FindBiome(point) & m_biome) == 0) m_status = Status.WrongBiome;
        else if (Array.Exists(FindObjectsByType<Plant>(FindObjectsSortMode.None), p => p != this && Utils.DistanceXZ(p.transform.position, point) < m_growRadius))
            m_status = Status.NotEnoughSpace;
        else m_status = Status.Healthy;
    }
}

public class TerrainOp : MonoBehaviour
{
    public float m_radius = 2f;
    public float GetRadius() => m_radius;
}

public class TerrainModifier : MonoBehaviour
{
    public float m_radius = 2f;
    public float GetRadius() => m_radius;
}

public class Attack
{
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character) =>
        UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
}
