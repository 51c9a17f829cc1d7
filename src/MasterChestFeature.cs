/*
 * Lets players mark chests as master chests and uses the shared master pool to refill smelters and
 * fireplaces when the local player carries nothing to feed them. Init binds the config, applies
 * four Harmony patches and creates a persistent behaviour that polls the hotkey to toggle the
 * hovered chest's master flag. The smelter and fireplace prefixes defer to the game's own code
 * whenever the player has a usable item, and otherwise claim the machine's network view and take
 * items one at a time from the pool, sending one add RPC per item. A hover-text postfix labels
 * master chests.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex
{
    /// <summary>Marks chests as master chests and refills smelters and fireplaces from the master pool.</summary>
    internal sealed class MasterChestFeature : IKingFeature
    {
        public string Name => ConfigSection;

        public const string ConfigSection = "MasterChest";

        /// <summary>
        /// Static so the nested behaviour and TryToggleHovered can read it; both treat null as not
        /// yet initialized.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> Hotkey;

        public void Init(ConfigFile config, Harmony harmony)
        {
            MasterChests.Bind(config);

            Hotkey = config.Bind(
                ConfigSection,
                "Hotkey",
                new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt),
                "Keyboard shortcut to mark or unmark the chest you are looking at as a master chest. Default is LeftAlt+E (hold Left Alt and press E). Rebind here or in Configuration Manager. The master flag is written to the chest ZDO and syncs to all clients — every player sees the same master set. Hover text shows master status when this feature is on. All loaded master chests share one pool (no radius) used by craft, build, repair, deposit, stack, and machine fill.");

            // Each patch class is applied explicitly through its own HarmonyPatch attribute.
            harmony.PatchAll(typeof(Container_GetHoverText_Patch));
            harmony.PatchAll(typeof(Smelter_OnAddOre_Patch));
            harmony.PatchAll(typeof(Smelter_OnAddFuel_Patch));
            harmony.PatchAll(typeof(Fireplace_Interact_Patch));

            // The hotkey behaviour lives on its own object kept across scene loads, so polling
            // continues in every scene.
            var go = new GameObject("TorviRex_MasterChest");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MasterChestBehaviour>();
        }

        /// <summary>
        /// True when the console, a text prompt or focused chat would take the keypress, so the
        /// hotkey is ignored there.
        /// </summary>
        private static bool IsTypingInTextField()
        {
            if (Console.IsVisible() || TextInput.IsVisible())
            {
                return true;
            }

            return Chat.instance != null && Chat.instance.HasFocus();
        }

        /// <summary>
        /// Flips the master flag of the chest under the player's crosshair and reports the result
        /// as a center-screen message.
        /// </summary>
        private static void TryToggleHovered()
        {
            if (!MasterChests.Enabled || Hotkey == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || IsTypingInTextField())
            {
                return;
            }

            GameObject hover = player.GetHoverObject();
            if (hover == null)
            {
                return;
            }

            // Searches parent objects too, so hovering a child collider of a chest still finds its
            // Container.
            Container chest = hover.GetComponentInParent<Container>();
            if (chest == null)
            {
                return;
            }

            bool next = !MasterChests.IsMaster(chest);
            // If the flag cannot be written, a failure message is shown and the chest keeps its
            // previous state.
            if (!MasterChests.TrySetMaster(chest, next))
            {
                player.Message(MessageHud.MessageType.Center, "Could not claim chest");
                return;
            }

            player.Message(
                MessageHud.MessageType.Center,
                next ? "Master chest on" : "Master chest off");
        }

        /// <summary>
        /// Fills the smelter's ore queue up to m_maxOre from the master pool and returns whether
        /// anything was added. It only proceeds once the smelter's network view is ready and
        /// claimed.
        /// </summary>
        private static bool TryFillSmelterOreFromMaster(Smelter smelter, Humanoid user)
        {
            ZNetView nview = smelter.m_nview;
            if (!NetAccess.IsReady(nview) || !NetAccess.TryClaim(nview))
            {
                return false;
            }

            if (smelter.m_conversion == null)
            {
                return false;
            }

            int added = 0;
            // Each outer pass adds at most one item, trying conversions in their listed order, so
            // the first allowed input that the pool holds is preferred.
            while (smelter.GetQueueSize() < smelter.m_maxOre)
            {
                bool pushedThisRound = false;
                foreach (Smelter.ItemConversion conv in smelter.m_conversion)
                {
                    if (conv?.m_from == null)
                    {
                        continue;
                    }

                    string prefab = conv.m_from.name;
                    if (!smelter.IsItemAllowed(prefab))
                    {
                        continue;
                    }

                    string shared = conv.m_from.m_itemData.m_shared.m_name;
                    // One unit is taken from the pool before the RPC, so a conversion the pool
                    // cannot supply is skipped.
                    if (!MasterChests.TryConsume(shared, 1))
                    {
                        continue;
                    }

                    nview.InvokeRPC("RPC_AddOre", prefab);
                    added++;
                    pushedThisRound = true;
                    break;
                }

                // A pass that fed nothing means no allowed input is left in the pool, which ends
                // the loop even if the queue has room.
                if (!pushedThisRound)
                {
                    break;
                }
            }

            if (added > 0)
            {
                user.Message(MessageHud.MessageType.Center, "Added from master chest");
            }

            return added > 0;
        }

        private static bool TryFillSmelterFuelFromMaster(Smelter smelter, Humanoid user)
        {
            if (smelter.m_fuelItem?.m_itemData?.m_shared == null)
            {
                return false;
            }

            ZNetView nview = smelter.m_nview;
            if (!NetAccess.IsReady(nview) || !NetAccess.TryClaim(nview))
            {
                return false;
            }

            string sharedName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            int added = 0;
            // The 0.1 margin stops the loop once fuel is within a tenth of the maximum, e.g. 9.95
            // of 10 counts as full.
            while (smelter.GetFuel() < smelter.m_maxFuel - 0.1f)
            {
                if (!MasterChests.TryConsume(sharedName, 1))
                {
                    break;
                }

                nview.InvokeRPC("RPC_AddFuel");
                added++;
            }

            if (added > 0)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_added " + sharedName);
            }

            return added > 0;
        }

        private static bool TryFillFireplaceFromMaster(Fireplace fireplace, Humanoid user)
        {
            if (fireplace.m_fuelItem?.m_itemData?.m_shared == null)
            {
                return false;
            }

            ZNetView nview = fireplace.m_nview;
            if (!NetAccess.IsReady(nview) || !NetAccess.TryClaim(nview))
            {
                return false;
            }

            string sharedName = fireplace.m_fuelItem.m_itemData.m_shared.m_name;
            int added = 0;
            // Fuel is read from the ZDO on each pass; it counts as full once it rounds up to the
            // maximum, e.g. 9.2 of 10 gives 10 and stops.
            while (true)
            {
                float fuel = nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                if (Mathf.CeilToInt(fuel) >= fireplace.m_maxFuel)
                {
                    break;
                }

                if (!MasterChests.TryConsume(sharedName, 1))
                {
                    break;
                }

                nview.InvokeRPC("RPC_AddFuel");
                added++;
            }

            if (added > 0)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_fireadding");
            }

            return added > 0;
        }

        /// <summary>
        /// True if the player carries any input the smelter can convert, in which case the game's
        /// own handling is used.
        /// </summary>
        private static bool PlayerHasSmelterOre(Smelter smelter, Inventory inventory)
        {
            if (smelter.m_conversion == null || inventory == null)
            {
                return false;
            }

            foreach (Smelter.ItemConversion conv in smelter.m_conversion)
            {
                if (conv?.m_from?.m_itemData?.m_shared == null)
                {
                    continue;
                }

                if (inventory.HaveItem(conv.m_from.m_itemData.m_shared.m_name, true))
                {
                    return true;
                }
            }

            return false;
        }

        private sealed class MasterChestBehaviour : MonoBehaviour
        {
            /// <summary>
            /// Polls the hotkey each frame and only acts while master chests are enabled.
            /// </summary>
            private void Update()
            {
                if (!MasterChests.Enabled || Hotkey == null)
                {
                    return;
                }

                if (Hotkey.Value.IsDown())
                {
                    TryToggleHovered();
                }
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class Container_GetHoverText_Patch
        {
            /// <summary>
            /// Appends an orange "Master chest" line to the hover text of chests carrying the
            /// master flag.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!MasterChests.Enabled || __instance == null)
                {
                    return;
                }

                if (MasterChests.IsMaster(__instance))
                {
                    __result = (__result ?? string.Empty) + "\n<color=orange>Master chest</color>";
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        private static class Smelter_OnAddOre_Patch
        {
            private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // Returning true lets the game's own method run; only the local player's
                // interactions are redirected.
                if (!MasterChests.Enabled || __instance == null || user != Player.m_localPlayer)
                {
                    return true;
                }

                // A specific item means the player chose what to add, so the game's own handling
                // is kept.
                if (item != null)
                {
                    return true;
                }

                if (PlayerHasSmelterOre(__instance, user.GetInventory()))
                {
                    return true;
                }

                // Returning false skips the game's method, and __result reports whether the pool
                // supplied any ore.
                __result = TryFillSmelterOreFromMaster(__instance, user);
                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        private static class Smelter_OnAddFuel_Patch
        {
            private static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (!MasterChests.Enabled || __instance == null || user != Player.m_localPlayer)
                {
                    return true;
                }

                if (__instance.m_fuelItem?.m_itemData?.m_shared == null)
                {
                    return true;
                }

                string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                // An item that is not this smelter's fuel goes to the game's handling; a null item
                // or the fuel item itself continues here.
                if (item != null && item.m_shared != null && item.m_shared.m_name != fuelName)
                {
                    return true;
                }

                Inventory inv = user.GetInventory();
                // The player's own fuel takes precedence over the pool.
                if (inv != null && inv.HaveItem(fuelName, true))
                {
                    return true;
                }

                __result = TryFillSmelterFuelFromMaster(__instance, user);
                return false;
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        private static class Fireplace_Interact_Patch
        {
            private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if (!MasterChests.Enabled || __instance == null || user != Player.m_localPlayer)
                {
                    return true;
                }

                // Fireplaces that cannot be refilled or burn forever are left to the game.
                if (!__instance.m_canRefill || __instance.m_infiniteFuel)
                {
                    return true;
                }

                // A plain interact on a lit fireplace that can be turned off keeps its normal
                // behaviour instead of refuelling.
                if (__instance.m_canTurnOff && !hold && !alt)
                {
                    ZNetView nview = __instance.m_nview;
                    if (NetAccess.IsReady(nview) && nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f)
                    {
                        return true;
                    }
                }

                if (__instance.m_fuelItem?.m_itemData?.m_shared == null)
                {
                    return true;
                }

                string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                Inventory inv = user.GetInventory();
                if (inv != null && inv.HaveItem(fuelName, true))
                {
                    return true;
                }

                // The original Interact is skipped only when the pool added fuel; otherwise the
                // game's normal interaction runs.
                if (TryFillFireplaceFromMaster(__instance, user))
                {
                    __result = true;
                    return false;
                }

                return true;
            }
        }
    }
}
