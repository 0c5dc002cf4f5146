// Stand-in for Valheim's world, network and text classes (assembly_valheim, public as the publicised assembly is):
// plain bodies that do what their names say, so that a patch changes something one can see. No network.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game? instance;
    public static float m_skillReductionRate = 1f;
    public float m_snowDamage = 0.5f;
    public GameObject? m_playerPrefab;
    public bool m_requestRespawn = true;
    public bool m_firstSpawn = true;

    public void Awake() => instance = this;

    public void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn || m_playerPrefab == null) return;
        m_requestRespawn = false;
        Player player = Instantiate(m_playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned();
        if (!m_firstSpawn) return;
        m_firstSpawn = false;
        Chat.instance!.SendText(Talker.Type.Shout, "$text_player_arrived");
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet? instance;
    public bool m_isServer;
    public string m_localPlatformId = "Steam_1";
    public readonly List<string> m_adminList = new();
    public bool m_publicReferencePosition;
    public double m_netTime;

    public void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_adminList.Contains(m_localPlatformId);
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;
    public double GetTimeSeconds() => m_netTime;
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0L && ID == 0U;
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    private readonly Dictionary<int, object> m_values = new();

    public int GetPrefab() => m_prefab;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public long GetLong(int hash, long defaultValue = 0L) => m_values.TryGetValue(hash, out object? v) ? (long)v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object? v) ? (bool)v : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan? instance = new();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextId;

    public ZDO CreateNewZDO(int prefab)
    {
        // The user part of every id is fixed at 1, whereas the game uses the local session id, so
        // ids from this stub never tell peers apart.
        var zdo = new ZDO { m_uid = new ZDOID(1L, ++m_nextId), m_prefab = prefab };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    public ZDO? GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO? m_zdo;

    public void Awake() => m_zdo = ZDOMan.instance!.CreateNewZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());

    public void OnDestroy()
    {
        if (m_zdo != null) ZDOMan.instance!.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO? GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Any view with a ZDO counts as owner here, whereas the game compares the ZDO's owner with the
    /// local session.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance;
    public List<GameObject> m_prefabs = new();

    public void Awake() => instance = this;
    public GameObject? GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan? instance;
    public long m_dayLengthSec = 1200L;

    public void Awake() => instance = this;
    public int GetCurrentDay() => (int)(ZNet.instance!.GetTimeSeconds() / m_dayLengthSec);
    public float GetDayFraction() => (float)(ZNet.instance!.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);

    public bool IsNight()
    {
        float fraction = GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new();

    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => MathF.Sqrt((v1.x - v0.x) * (v1.x - v0.x) + (v1.z - v0.z) * (v1.z - v0.z));

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and processes, as the game's network ids need.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_translations = new();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string? word) ? word : m.Value);
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    public List<string> m_chatBuffer = new();

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text)
    {
        if (commands.TryGetValue(text.Split(' ')[0], out ConsoleCommand? command))
            command.RunAction(new ConsoleEventArgs(text, this));
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ');
            Context = context;
        }

        public string FullLine;
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }
}

public class Chat : Terminal
{
    public static Chat? instance;

    public void Awake() => instance = this;
    public void SendText(Talker.Type type, string text) => AddString($"{type}: {Localization.instance.Localize(text)}");
}

public class PlayFabMatchmakingServerData
{
    public string serverName = "";
    public string worldName = "";
}

public class ZPlayFabMatchmaking
{
    public PlayFabMatchmakingServerData? m_serverData;
    public string? m_lobbyWorldName;

    // Publishes the lobby with the server data as it stands.
    public void CreateLobby() => m_lobbyWorldName = m_serverData?.worldName;
}
