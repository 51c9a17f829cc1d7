/*
 * Deposits inventory into master chests on a hotkey. AutoStackBehaviour polls the bound shortcut
 * every frame on a persistent GameObject and calls TryDeposit. TryDeposit does nothing while the
 * console, a text input or chat has focus. Otherwise it passes the local player's inventory and
 * every chest from MasterChests.GetAll to InventoryOps.DepositMatching, and logs stack and item
 * counts. Init must run first so the static config entries exist.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TorviRex.World;
using UnityEngine;

namespace TorviRex;

/// <summary>
/// Inventory deposit hotkey. Mutations run on the local player client; normal game networking must sync item removal.
/// </summary>
internal sealed class AutoStackFeature : IKingFeature
{
    private static ConfigEntry<bool> _featureEnabled;
    private static ConfigEntry<float> _radius;
    private static ConfigEntry<bool> _onlyExistingStacks;
    private static ConfigEntry<KeyboardShortcut> _hotkey;

    public string Name => "AutoStack";

    public void Init(ConfigFile config, HarmonyLib.Harmony harmony)
    {
        _featureEnabled = config.Bind(
            FeatureToggles.Section,
            "AutoStack",
            true,
            "When on (default), a hotkey moves matching stacks from your inventory into the shared master-chest pool. " +
            "When off, the hotkey does nothing. You must have marked master chests (Features.MasterChest). " +
            "Other players see items leave your inventory and appear in those chests once the network syncs. Each player triggers deposit only for themselves.");

        _radius = config.Bind(
            "AutoStack",
            "Radius",
            15f,
            "Legacy unused setting kept for cfg compatibility. AutoStack no longer uses a nearby-chest radius; " +
            "deposits always go into loaded master chests. Changing this value has no gameplay effect. Default is 15.");

        _onlyExistingStacks = config.Bind(
            "AutoStack",
            "OnlyExistingStacks",
            true,
            "When true (default), items deposit only into master chests that already hold that item type, so new item types are not dumped into empty slots. " +
            "When false, any master chest with free space can receive the stack. Local preference; other clients do not need the same value for the deposit itself, but similar settings keep base behavior consistent.");

        _hotkey = config.Bind(
            "AutoStack",
            "Hotkey",
            new KeyboardShortcut(KeyCode.F8),
            "Keyboard shortcut to deposit matching inventory stacks into master chests. Default is F8. Rebind here or in Configuration Manager. " +
            "Affects only the local player's inventory. Ignored while typing in chat, console, or text input.");

        // The host survives scene loads, so hotkey polling continues for the whole session.
        GameObject host = new GameObject("TorviRex_AutoStack");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<AutoStackBehaviour>();
    }

    /// <summary>
    /// Returns true if any of the three text surfaces is active. Chat is null-checked because its
    /// instance may not exist.
    /// </summary>
    private static bool IsTypingInTextField()
    {
        if (Console.IsVisible())
            return true;

        if (TextInput.IsVisible())
            return true;

        if (Chat.instance != null && Chat.instance.HasFocus())
            return true;

        return false;
    }

    private static void TryDeposit()
    {
        if (_featureEnabled == null || !_featureEnabled.Value)
            return;

        Player player = Player.m_localPlayer;
        if (player == null)
            return;

        if (IsTypingInTextField())
            return;

        _ = _radius; // legacy radius; AutoStack no longer culls by chest distance

        IList<Container> masters = MasterChests.GetAll();
        // Stacks are counted before and after the deposit. For example, 20 non-empty slots before
        // and 17 after reports 3 stacks moved. A stack that is only partly moved still counts as
        // present, so it adds nothing here.
        int beforeStacks = CountPlayerStacks(player);
        int itemsDeposited = InventoryOps.DepositMatching(player, masters, _onlyExistingStacks.Value);
        // Mathf.Max clamps to 0 when the after-count is not lower, so the log never shows a
        // negative number.
        int stacksMoved = Mathf.Max(0, beforeStacks - CountPlayerStacks(player));

        Jotunn.Logger.LogInfo($"AutoStack: moved {stacksMoved} stack(s) ({itemsDeposited} item(s)) into master chests.");
    }

    private static int CountPlayerStacks(Player player)
    {
        // A null player or inventory yields 0, so the before/after difference stays 0.
        Inventory inv = player?.GetInventory();
        if (inv == null)
            return 0;

        int count = 0;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            // Items with a zero or negative stack are not counted as stacks.
            if (item != null && item.m_stack > 0)
                ++count;
        }

        return count;
    }

    /// <summary>
    /// Lives on its own persistent GameObject; reads the bound hotkey every frame while the feature is on.
    /// </summary>
    private sealed class AutoStackBehaviour : MonoBehaviour
    {
        private void Update()
        {
            if (_featureEnabled == null || !_featureEnabled.Value)
                return;

            // IsDown is true on the frame the shortcut is pressed, so holding the key triggers one
            // deposit, not one per frame.
            if (_hotkey.Value.IsDown())
                TryDeposit();
        }
    }
}
