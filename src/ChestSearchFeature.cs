/*
 * Builds a local search window over the contents of nearby chests and lets the player pull a
 * chosen quantity of an item into their own inventory. A hotkey polled in Update opens the window,
 * which saves and unlocks the cursor and camera and blocks game input, then calls Refresh to group
 * every chest stack by its shared item name. OnGUI draws the grouped list, and each row's Pull
 * button moves items stack by stack until the request, the chest total or the player's free room
 * runs out. Chests come from the master-chest pool when that is enabled, and otherwise from a
 * radius scan around the player.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TorviRex.World;
using UnityEngine;

namespace TorviRex
{
    /// <summary>Client-side chest search window and pull-from-chest hotkey. Local only.</summary>
    internal sealed class ChestSearchFeature : IKingFeature
    {
        public string Name => "ChestSearch";

        /// <summary>
        /// These config entries are static so the nested behaviour can read them; Update and OnGUI
        /// treat a null _featureEnabled as disabled.
        /// </summary>
        private static ConfigEntry<bool> _featureEnabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<KeyboardShortcut> _hotkey;

        public void Init(ConfigFile config, Harmony harmony)
        {
            _featureEnabled = config.Bind(
                FeatureToggles.Section,
                "ChestSearch",
                true,
                "Enable chest search UI and pull-from-chest hotkey.");

            _radius = config.Bind(
                "ChestSearch",
                "Radius",
                30f,
                "Horizontal radius around the local player to search chests (used when master chests are disabled).");

            _hotkey = config.Bind(
                "ChestSearch",
                "Hotkey",
                new KeyboardShortcut(KeyCode.F7),
                "Hotkey to open/close the chest search window (local UI).");

            // The behaviour lives on its own object kept across scene loads, so the window and
            // hotkey work in every scene after Init.
            var go = new GameObject("TorviRex_ChestSearch");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ChestSearchBehaviour>();
        }

        /// <summary>
        /// Owns all window state and runs on Unity's per-frame callbacks: Update handles keys and
        /// the cursor, and OnGUI draws the window.
        /// </summary>
        private sealed class ChestSearchBehaviour : MonoBehaviour
        {
            private string _filter = string.Empty;
            private bool _open;
            private bool _inputBlocked;
            private Vector2 _scroll;
            private Rect _windowRect = new Rect(80f, 80f, 420f, 480f);

            // Aggregated inventory: sharedName -> counts and a reference item for pulling
            private readonly List<AggregatedItem> _items = new List<AggregatedItem>();
            /// <summary>
            /// Holds the quantity text typed for each shared name; it is never cleared, so typed
            /// values survive Refresh and closing the window.
            /// </summary>
            private readonly Dictionary<string, string> _qtyBySharedName = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// Set by CaptureInput and read back by RestoreInput; they are only meaningful while
            /// _inputBlocked is true.
            /// </summary>
            private CursorLockMode _prevLockState;
            private bool _prevCursorVisible;
            private bool _prevMouseCapture;
            /// <summary>
            /// Records whether a camera existed at capture time, so RestoreInput writes back only a
            /// mouse-capture value it actually read.
            /// </summary>
            private bool _savedMouseCapture;

            private void Update()
            {
                // Turning the feature off while the window is open closes it, so blocked input is
                // restored instead of left stuck.
                if (_featureEnabled == null || !_featureEnabled.Value)
                {
                    if (_open)
                    {
                        CloseWindow();
                    }

                    return;
                }

                // The hotkey is ignored while the console, a text prompt or chat has focus, so
                // typing its key there does not toggle the window.
                if (_hotkey.Value.IsDown() && !IsTypingInTextField())
                {
                    Toggle();
                }

                if (_open && Input.GetKeyDown(KeyCode.Escape))
                {
                    CloseWindow();
                }

                // The cursor unlock and camera release are applied again every frame while open,
                // not only once in CaptureInput.
                if (_open)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    if (GameCamera.instance != null)
                    {
                        GameCamera.instance.m_mouseCapture = false;
                    }
                }
            }

            private void OnDestroy()
            {
                // Releases input if the object is destroyed while the window is open, so the
                // cursor and game input are not left blocked.
                if (_open || _inputBlocked)
                {
                    RestoreInput();
                }
            }

            private void Toggle()
            {
                if (_open)
                {
                    CloseWindow();
                }
                else
                {
                    OpenWindow();
                }
            }

            private void OpenWindow()
            {
                // Sets _open before laying out and capturing, then fills the item list so the
                // first drawn frame has data.
                _open = true;
                LayoutCenteredWindow();
                CaptureInput();
                Refresh();
            }

            private void CloseWindow()
            {
                _open = false;
                RestoreInput();
            }

            private void LayoutCenteredWindow()
            {
                // Sizes the window at 70% of the screen and centers it, e.g. 1920x1080 gives
                // 1344x756 at (288, 162).
                var w = Screen.width * 0.7f;
                var h = Screen.height * 0.7f;
                _windowRect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            }

            private void CaptureInput()
            {
                // Guards against capturing twice, which would overwrite the saved cursor state
                // with the already-unlocked one.
                if (_inputBlocked)
                {
                    return;
                }

                _prevLockState = Cursor.lockState;
                _prevCursorVisible = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                if (GameCamera.instance != null)
                {
                    _prevMouseCapture = GameCamera.instance.m_mouseCapture;
                    _savedMouseCapture = true;
                    GameCamera.instance.m_mouseCapture = false;
                }
                else
                {
                    _savedMouseCapture = false;
                }

                // Jotunn's input block is paired with BlockInput(false) in RestoreInput;
                // _inputBlocked tracks whether that pairing is still owed.
                GUIManager.BlockInput(true);
                _inputBlocked = true;
            }

            private void RestoreInput()
            {
                // Does nothing unless CaptureInput ran, so a close without a prior open leaves the
                // cursor alone.
                if (!_inputBlocked)
                {
                    return;
                }

                GUIManager.BlockInput(false);
                if (_savedMouseCapture && GameCamera.instance != null)
                {
                    GameCamera.instance.m_mouseCapture = _prevMouseCapture;
                }

                _savedMouseCapture = false;
                Cursor.lockState = _prevLockState;
                Cursor.visible = _prevCursorVisible;
                _inputBlocked = false;
            }

            private static bool IsTypingInTextField()
            {
                // True when the console, a text input dialog or focused chat would receive the
                // keypress instead.
                if (Console.IsVisible())
                {
                    return true;
                }

                if (TextInput.IsVisible())
                {
                    return true;
                }

                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Master chests take priority and ignore the radius; otherwise chests come from a
            /// horizontal scan around the player. A null player yields no chests.
            /// </summary>
            private static IEnumerable<Container> GetSearchChests(Player player)
            {
                if (MasterChests.Enabled)
                {
                    return MasterChests.GetAll();
                }

                if (player == null)
                {
                    return Array.Empty<Container>();
                }

                return AreaScan.GetChests(player.transform.position, _radius.Value);
            }

            /// <summary>
            /// Rebuilds _items from scratch by grouping stacks from every search chest on their
            /// shared name. If there is no local player, the list stays empty.
            /// </summary>
            private void Refresh()
            {
                _items.Clear();
                var player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }

                var map = new Dictionary<string, AggregatedItem>(StringComparer.Ordinal);

                foreach (Container chest in GetSearchChests(player))
                {
                    if (chest == null)
                    {
                        continue;
                    }

                    Inventory inv = chest.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }

                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        // Stacks without shared data or a shared name are skipped, since that name
                        // is the grouping key.
                        if (item?.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name))
                        {
                            continue;
                        }

                        string shared = item.m_shared.m_name;
                        // The first stack seen for a name creates the entry and fixes its
                        // localized display name; later stacks only add to it.
                        if (!map.TryGetValue(shared, out AggregatedItem agg))
                        {
                            agg = new AggregatedItem
                            {
                                SharedName = shared,
                                DisplayName = Localization.instance != null ? Localization.instance.Localize(shared) : shared,
                                TotalCount = 0,
                                MaxStackSize = Mathf.Max(1, item.m_shared.m_maxStackSize),
                                WorldLevel = item.m_worldLevel,
                                SourceChest = chest,
                                SourceItem = item
                            };
                            map[shared] = agg;
                            _items.Add(agg);
                        }

                        // Counts add up across chests, while the stack size, world level and
                        // source references are overwritten each time, so they end up describing
                        // the last stack visited.
                        agg.TotalCount += item.m_stack;
                        agg.MaxStackSize = Mathf.Max(1, item.m_shared.m_maxStackSize);
                        agg.WorldLevel = item.m_worldLevel;
                        agg.SourceChest = chest;
                        agg.SourceItem = item;
                    }
                }

                // Sorts rows by display name, ignoring case, so the list order stays stable
                // between refreshes.
                _items.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));

                foreach (AggregatedItem agg in _items)
                {
                    if (!_qtyBySharedName.ContainsKey(agg.SharedName))
                    {
                        // The default quantity is one full stack, capped by what the chests hold:
                        // max stack 50 with 30 in chests gives 30, with 120 gives 50, and a total
                        // of 0 gives 1. It is only seeded for names without a typed value.
                        int initial = Mathf.Clamp(agg.MaxStackSize, 1, Mathf.Max(1, agg.TotalCount));
                        _qtyBySharedName[agg.SharedName] = initial.ToString();
                    }
                }
            }

            private void OnGUI()
            {
                if (!_open || _featureEnabled == null || !_featureEnabled.Value)
                {
                    return;
                }

                // Recenters whenever the window is smaller than half the screen on either axis,
                // e.g. the initial 420x480 rect on a 1920x1080 screen, so the first frame always
                // uses the 70% layout.
                if (_windowRect.width < Screen.width * 0.5f || _windowRect.height < Screen.height * 0.5f)
                {
                    LayoutCenteredWindow();
                }

                // The instance ID serves as the window ID; GUILayout.Window returns the rect as
                // moved by GUI.DragWindow, so the position persists.
                _windowRect = GUILayout.Window(GetInstanceID(), _windowRect, DrawWindow, "TorviRex — Chest Search", Array.Empty<GUILayoutOption>());
            }

            private void DrawWindow(int id)
            {
                GUILayout.BeginVertical();

                GUILayout.BeginHorizontal();
                GUILayout.Label("Filter", GUILayout.Width(40f));
                // The filter field keeps its text across frames through _filter; null is replaced
                // so TextField always gets a string.
                _filter = GUILayout.TextField(_filter ?? string.Empty);
                if (GUILayout.Button("Refresh", GUILayout.Width(70f)))
                {
                    Refresh();
                }

                if (GUILayout.Button("Close", GUILayout.Width(60f)))
                {
                    CloseWindow();
                }
                GUILayout.EndHorizontal();

                string source = MasterChests.Enabled
                    ? "Source: master chests"
                    : $"Source: chests within {_radius.Value:0}m";
                GUILayout.Label(source);

                _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
                string filter = _filter?.Trim() ?? string.Empty;

                // Iterates a copy because the Refresh and Pull buttons rebuild _items in the
                // middle of this loop, which would break a foreach over the live list.
                foreach (AggregatedItem entry in _items.ToArray())
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    // The filter is a case-insensitive substring match on either the localized
                    // display name or the raw shared name; an empty filter shows every row.
                    if (!string.IsNullOrEmpty(filter)
                        && entry.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                        && entry.SharedName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"{entry.DisplayName}  x{entry.TotalCount}", GUILayout.ExpandWidth(true));

                    GUILayout.Label("Qty", GUILayout.Width(28f));
                    // Rows whose name appeared after the last Refresh seeding get the same default
                    // quantity here.
                    if (!_qtyBySharedName.TryGetValue(entry.SharedName, out string qtyText))
                    {
                        qtyText = Mathf.Clamp(entry.MaxStackSize, 1, Mathf.Max(1, entry.TotalCount)).ToString();
                        _qtyBySharedName[entry.SharedName] = qtyText;
                    }

                    string newQty = GUILayout.TextField(qtyText ?? string.Empty, GUILayout.Width(70f));
                    // Stores whatever the user typed, even non-numeric text; it is only validated
                    // when Pull is pressed.
                    _qtyBySharedName[entry.SharedName] = newQty;

                    if (GUILayout.Button("Pull", GUILayout.Width(60f)))
                    {
                        PullQuantity(entry, ParseQuantity(newQty, entry));
                    }

                    GUILayout.EndHorizontal();
                }

                GUILayout.EndScrollView();
                GUILayout.Label("Set Qty then Pull. Never takes more than chests hold or you can carry. Esc / hotkey closes.");

                GUILayout.EndVertical();
                GUI.DragWindow();
            }

            private static int ParseQuantity(string text, AggregatedItem entry)
            {
                if (entry == null)
                {
                    return 1;
                }

                // Empty, non-numeric, zero or negative text falls back to the default of one stack
                // capped by the chest total, e.g. "abc" with max stack 20 and 7 held gives 7.
                if (!int.TryParse(text?.Trim(), out int q) || q <= 0)
                {
                    return Mathf.Clamp(entry.MaxStackSize, 1, Mathf.Max(1, entry.TotalCount));
                }

                return q;
            }

            /// <summary>
            /// Moves up to the requested amount from the search chests into the player's inventory,
            /// capped by what the chests hold now and what the inventory can take, then refreshes
            /// the list.
            /// </summary>
            private void PullQuantity(AggregatedItem entry, int requested)
            {
                var player = Player.m_localPlayer;
                if (player == null || entry == null || requested <= 0)
                {
                    return;
                }

                Inventory inv = player.GetInventory();
                if (inv == null)
                {
                    return;
                }

                // Counts from the live chests rather than the cached TotalCount, which can be
                // stale after other players take items.
                List<Container> chests = new List<Container>(GetSearchChests(player));
                int inChests = InventoryOps.CountItem(chests, entry.SharedName);
                if (inChests <= 0)
                {
                    // Nothing is left in the chests, so the row is refreshed away instead of
                    // attempting a move.
                    Refresh();
                    return;
                }

                // Room is the free space in partial stacks plus a full stack per empty slot: 20
                // free in existing stacks and 3 empty slots at max stack 50 gives 20 + 150 = 170.
                int freeStack = inv.FindFreeStackSpace(entry.SharedName, entry.WorldLevel);
                int emptySlots = inv.GetEmptySlots() * Mathf.Max(1, entry.MaxStackSize);
                int room = freeStack + emptySlots;
                if (room <= 0)
                {
                    Jotunn.Logger.LogInfo("ChestSearch: inventory full, cannot pull " + entry.DisplayName + ".");
                    return;
                }

                // For example, asking for 200 with 90 in chests and room 170 targets 90.
                int target = Mathf.Min(requested, inChests, room);
                int remaining = target;
                int movedTotal = 0;
                // Each pass looks up the first matching stack again, because the previous move may
                // have emptied or removed it.
                while (remaining > 0)
                {
                    if (!TryFindStack(entry.SharedName, out Container srcChest, out ItemDrop.ItemData srcItem))
                    {
                        break;
                    }

                    int moved = InventoryOps.MoveToPlayer(srcChest, srcItem, player, remaining);
                    // Stops when a move makes no progress, which would otherwise loop forever on a
                    // stack that cannot be taken.
                    if (moved <= 0)
                    {
                        break;
                    }

                    movedTotal += moved;
                    remaining -= moved;
                }

                if (movedTotal <= 0)
                {
                    Jotunn.Logger.LogInfo("ChestSearch: could not pull " + entry.DisplayName + " (ownership or inventory full).");
                }

                Refresh();
            }

            /// <summary>
            /// Returns the first non-empty stack with the given shared name across the search
            /// chests, in the order GetSearchChests yields them.
            /// </summary>
            private static bool TryFindStack(string sharedName, out Container chest, out ItemDrop.ItemData item)
            {
                chest = null;
                item = null;

                var player = Player.m_localPlayer;
                if (player == null || string.IsNullOrEmpty(sharedName))
                {
                    return false;
                }

                foreach (Container c in GetSearchChests(player))
                {
                    if (c == null)
                    {
                        continue;
                    }

                    Inventory inv = c.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }

                    foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    {
                        if (it?.m_shared == null || it.m_stack <= 0)
                        {
                            continue;
                        }

                        if (it.m_shared.m_name != sharedName)
                        {
                            continue;
                        }

                        chest = c;
                        item = it;
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// One row in the search list: a shared item name with its summed count and the stack data
        /// recorded by Refresh.
        /// </summary>
        private sealed class AggregatedItem
        {
            public string SharedName;
            public string DisplayName;
            public int TotalCount;
            public int MaxStackSize;
            public int WorldLevel;
            public Container SourceChest;
            public ItemDrop.ItemData SourceItem;
        }
    }
}
