/*
 * Provides the shared test harness: the plug-in is loaded once, and each test gets a fresh world.
 * PluginFixture creates a temporary config folder, seeds it with an older-format file, loads the
 * plug-in while capturing console output, and keeps the manager object for the whole run.
 * WorldTest resets every synced setting to its default, spawns the network, message, inventory GUI
 * and a local player, and offers helpers to build objects. On dispose it destroys every root
 * object except the manager.
 */
using System;
using System.IO;
using System.Linq;
using Tweaks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tweaks.Tests;

// One plug-in, loaded as the example loads it, for all tests: Harmony patches and settings are process-wide.
public sealed class PluginFixture
{
    /// <summary>
    /// A new GUID per run gives each test run its own config folder under the temp path.
    /// </summary>
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "tweaks-tests-" + Guid.NewGuid().ToString("N"));
    public static string ConfigFile => Path.Combine(ConfigFolder, TweaksPlugin.ModGUID + ".cfg");
    /// <summary>
    /// Set by Load; tests read the plug-in component from it, and Dispose never destroys it.
    /// </summary>
    public static GameObject Manager = null!;
    public static string LoadOutput = "";

    public PluginFixture()
    {
        Directory.CreateDirectory(ConfigFolder);
        // A config of an older version: values under removed keys that the plug-in carries over or drops.
        File.WriteAllText(ConfigFile, "[20 - PlayerBase]\n20.02 - Health = 80\n\n[08 - ClockHud]\n08.09 - ColorDay = red\n");
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // Console output is captured only during the first load, so LoadTests can check it for
        // warnings; the finally block restores the console even if loading throws.
        Console.SetOut(output);
        try { Load(); }
        finally { Console.SetOut(console); }
        LoadOutput = output.ToString();
    }

    /// <summary>
    /// LoadTests calls this again after unloading, to bring the plug-in back for later tests.
    /// </summary>
    public static void Load() => Manager = Program.Load(ConfigFolder);
}

/// <summary>
/// Every WorldTest belongs to this collection, so xUnit builds one PluginFixture and shares it
/// across all of them.
/// </summary>
[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

// A fresh game world for one test: settings back at their defaults, a local player spawned on a client.
[Collection("Plugin")]
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// World objects spawned fresh in each test's constructor.
    /// </summary>
    protected readonly ZNet Net;
    protected readonly Player Player;
    protected readonly MessageHud Messages;
    protected readonly InventoryGui Gui;

    protected WorldTest()
    {
        var config = PluginFixture.Manager.GetComponent<TweaksPlugin>().Config;
        // Saving is off while every entry is reset, so the file is written once, by the explicit
        // Save, instead of once per entry.
        config.SaveOnConfigSet = false;
        foreach (var entry in TweaksPlugin.ConfigSync.Entries) entry.BaseConfig.BoxedValue = entry.BaseConfig.DefaultValue;
        config.SaveOnConfigSet = true;
        config.Save();
        // Settings are reset before anything is spawned, so each component starts with default
        // values.
        Net = Spawn<ZNet>();
        Messages = Spawn<MessageHud>();
        Gui = Spawn<InventoryGui>();
        Player = SpawnPlayer();
    }

    protected static Player SpawnPlayer(Vector3 position = default)
    {
        // ZNetView and Skills are added before Player so they exist when it wakes. It is made the
        // local player before OnSpawned runs.
        Player player = Spawn<Player>(null, position, null, typeof(ZNetView), typeof(Skills));
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    // Adds T after the listed components to a new object; setup runs before Awake, as a prefab's fields would.
    protected static T Spawn<T>(string? name = null, Vector3 position = default, Action<T>? setup = null, params Type[] before) where T : Component
    {
        // The object is created inactive, so AddComponent does not run Awake; position and setup
        // are applied before SetActive triggers it.
        var go = new GameObject(name ?? typeof(T).Name);
        go.SetActive(false);
        go.transform.position = position;
        foreach (Type type in before) go.AddComponent(type);
        T component = go.AddComponent<T>();
        setup?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    protected static T Child<T>(Component parent, string name) where T : Component
    {
        // The child gets a RectTransform and T, and is parented under the given component's
        // transform.
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent.transform);
        return go.GetComponent<T>();
    }

    protected static ItemDrop.ItemData Item(Inventory inventory, int row, int stack = 1)
    {
        // AddItem picks the grid slot; only the row is then overwritten, and the column is kept.
        var item = new ItemDrop.ItemData { m_stack = stack };
        inventory.AddItem(item);
        item.m_gridPos = new Vector2i(item.m_gridPos.x, row);
        return item;
    }

    /// <summary>
    /// FindObjectsByType without an inactive flag counts only active objects with the given name.
    /// </summary>
    protected static int Count(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == name);

    public void Dispose()
    {
        // Only root objects are destroyed, which takes their children with them; the plug-in's
        // manager is kept for later tests.
        foreach (Transform root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (root.parent == null && root.gameObject != PluginFixture.Manager) UnityEngine.Object.Destroy(root.gameObject);
    }
}
