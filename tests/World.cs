using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using TorviRex;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviRex.Tests;

/// <summary>
/// The loader's and the game's part for the tests: the plug-in is loaded once per process, as
/// BepInEx loads it; each test starts from a fresh scene with the default settings.
/// </summary>
internal static class World
{
    public static readonly TorviRexPlugin Plugin;
    private static readonly string DefaultConfig;

    static World()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "torvirex-tests-" + Guid.NewGuid().ToString("N"));
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<TorviRexPlugin>();
        DefaultConfig = File.ReadAllText(Plugin.Config.ConfigFilePath);
    }

    public static Player LocalPlayer => Player.m_localPlayer;

    /// <summary>
    /// Default settings, an empty scene with the game's singletons and a local player at the
    /// origin, and the clock moved on past every cache interval.
    /// </summary>
    public static void Reset()
    {
        File.WriteAllText(Plugin.Config.ConfigFilePath, DefaultConfig);
        Plugin.Config.Reload();
        Engine.LoadScene();
        Engine.Frame(5f);
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        Game.instance = new Game();
        GameCamera.instance = new GameCamera();
        Chat.instance = new Chat();
        Console.m_visible = false;
        TextInput.m_visible = false;
        MessageHud.Shown.Clear();
        Jotunn.Logger.Lines.Clear();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>Edits a setting in the config file as a player would, then reloads the file.</summary>
    public static void Set(string section, string key, string value)
    {
        var path = Plugin.Config.ConfigFilePath;
        var text = File.ReadAllText(path);
        var sectionStart = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
        var line = new Regex("^" + key + " = .*$", RegexOptions.Multiline).Match(text, sectionStart);
        File.WriteAllText(path, text.Substring(0, line.Index) + key + " = " + value + text.Substring(line.Index + line.Length));
        Plugin.Config.Reload();
    }

    /// <summary>An item prefab in the object database, its shared name "$item_" + lower-case name.</summary>
    public static ItemDrop Item(string name, int maxStack = 50)
    {
        var prefab = Engine.Prefab(name);
        prefab.AddComponent<ZNetView>();
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        Localization.instance.m_translations[drop.m_itemData.m_shared.m_name] = name;
        return drop;
    }

    public static ItemDrop.ItemData Stack(ItemDrop item, int amount)
    {
        var stack = item.m_itemData.Clone();
        stack.m_stack = amount;
        return stack;
    }

    public static void Give(Inventory inventory, ItemDrop item, int amount) => Assert.True(inventory.AddItem(Stack(item, amount)));

    public static int Count(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name);

    /// <summary>A networked object with one component of the game, at a position.</summary>
    public static T Spawn<T>(float x = 0f, float z = 0f, string name = null) where T : MonoBehaviour
    {
        var go = new GameObject(name ?? typeof(T).Name);
        go.transform.position = new Vector3(x, 0f, z);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>A chest of 8 slots holding the given stacks; a master chest if told so.</summary>
    public static Container Chest(float x, float z, bool master, params (ItemDrop item, int amount)[] contents) =>
        Chest(x, z, master, 8, contents);

    /// <summary>A chest of the given number of slots, in one row.</summary>
    public static Container Chest(float x, float z, bool master, int slots, params (ItemDrop item, int amount)[] contents)
    {
        var prefab = Engine.Prefab("Chest");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Container>().m_width = slots;
        prefab.GetComponent<Container>().m_height = 1;
        var chest = Object.Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Container>();
        chest.m_nview.GetZDO().Set("TorviRex_Master", master);
        foreach (var (item, amount) in contents)
            Give(chest.GetInventory(), item, amount);
        return chest;
    }

    /// <summary>A stack lying on the ground, spawned the way the game drops one.</summary>
    public static ItemDrop Drop(ItemDrop item, int amount, float x, float z) =>
        ItemDrop.DropItem(item.m_itemData, amount, new Vector3(x, 0f, z), Quaternion.identity);

    public static string LastMessage => MessageHud.Shown.Count > 0 ? MessageHud.Shown[MessageHud.Shown.Count - 1] : null;
}
