/*
 * Feeds nearby smelters, kilns, fermenters and cooking stations from the master-chest pool on a
 * timer, and lets players turn feeding off for a single machine. Init binds the settings,
 * registers the nested Harmony patches and creates a persistent object. That object's behaviour
 * runs a pass every IntervalSeconds while the feature and master chests are enabled and a local
 * player exists. A pass scans around the player and filters machines by the type settings. For
 * each machine it checks the flag stored in the machine's ZDO under ZdoKey and claims the machine,
 * then takes items from the pool one at a time and sends the matching add RPC. The hover and
 * alt-interact patches read and flip that same ZDO flag.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex.Features.Production
{
    /// <summary>
    /// Smelters, forges, kilns, fermenters, and cooking stations near you automatically draw ore/fuel/food
    /// from the master-chest pool. Each machine has an auto flag; per-machine alt-interact toggle.
    /// </summary>
    internal sealed class AutoConsumerFeature : IKingFeature
    {
        /// <summary>
        /// The section name is also the master toggle key under FeatureToggles.Section and the
        /// value returned by Name.
        /// </summary>
        public const string ConfigSection = "AutoConsumer";
        /// <summary>
        /// ZDO key for the per-machine auto flag. A missing key reads as true, so every machine
        /// starts enabled until someone toggles it off.
        /// </summary>
        public const string ZdoKey = "TorviRex_Auto";

        /// <summary>
        /// Master switch. It is false by default, so machines are left alone until the player opts
        /// in.
        /// </summary>
        private static ConfigEntry<bool> FeatureEnabled;
        /// <summary>
        /// Not a distance by itself: PlayerScanRadius multiplies it by 5 and applies a floor of 50.
        /// </summary>
        private static ConfigEntry<float> Radius;
        /// <summary>
        /// Seconds the behaviour's timer must accumulate before a pass runs.
        /// </summary>
        private static ConfigEntry<float> IntervalSeconds;
        private static ConfigEntry<bool> Smelters;
        private static ConfigEntry<bool> Kilns;
        private static ConfigEntry<bool> Fermenters;
        private static ConfigEntry<bool> CookingStations;

        public string Name => ConfigSection;

        public void Init(ConfigFile config, Harmony harmony)
        {
            FeatureEnabled = config.Bind(
                FeatureToggles.Section,
                ConfigSection,
                false,
                "When on, smelters, kilns, fermenters, and cooking stations near you automatically pull ore, wood, mead bases, or food from the master-chest pool on a timer. Default is false (opt-in) so bases do not start consuming stocks until you enable it. When off, machines stay manual. Requires Features.MasterChest. Materials come from master chests only. " +
                "In multiplayer, only the machine owner (or a peer that claims it) feeds each station so peers do not double-feed. Alt-interact on fermenters/cooking stations can toggle that machine's auto flag.");
            Radius = config.Bind(
                ConfigSection,
                "Radius",
                10f,
                "Scales how far around you machines are scanned for auto-feeding. Default is 10; the effective scan distance is larger (at least tens of meters). Ore and fuel still come from the master-chest pool, not from unmarked nearby chests. Local client setting.");
            IntervalSeconds = config.Bind(
                ConfigSection,
                "IntervalSeconds",
                5f,
                "Seconds between automatic feed passes while you are in range. Default is 5. Lower values fill machines faster but do more scanning; higher values are gentler on performance. Local client setting.");
            Smelters = config.Bind(
                ConfigSection,
                "Smelters",
                true,
                "When true (default), non-kiln smelters and forges are included in auto-feed passes (if Features.AutoConsumer is on). When false, those machines are skipped. Local preference.");
            Kilns = config.Bind(
                ConfigSection,
                "Kilns",
                true,
                "When true (default), charcoal kilns are included in auto-feed passes. When false, kilns are skipped. Local preference.");
            Fermenters = config.Bind(
                ConfigSection,
                "Fermenters",
                true,
                "When true (default), fermenters are included in auto-feed passes. When false, fermenters are skipped. Local preference.");
            CookingStations = config.Bind(
                ConfigSection,
                "CookingStations",
                true,
                "When true (default), cooking stations are included in auto-feed passes. When false, cooking stations are skipped. Local preference.");

            // Only nested types are patched. AppendHover and HandleAltToggle are plain helpers
            // called from those patch classes.
            foreach (var patch in AccessTools.InnerTypes(typeof(Patches)))
                harmony.PatchAll(patch);

            // The timer lives on a standalone object that is kept across scene loads, so it is not
            // destroyed when a scene changes.
            GameObject go = new GameObject("TorviRex_AutoConsumer");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<AutoConsumerBehaviour>();
        }

        /// <summary>
        /// Reads as false until Init has bound the entry.
        /// </summary>
        private static bool MasterEnabled => FeatureEnabled != null && FeatureEnabled.Value;

        /// <summary>
        /// A view that is not ready counts as disabled, so a pass leaves such machines alone.
        /// Otherwise this returns the ZDO flag, which is true when unset.
        /// </summary>
        private static bool IsMachineEnabled(ZNetView view)
        {
            if (!NetAccess.IsReady(view))
            {
                return false;
            }
            return view.GetZDO().GetBool(ZdoKey, true);
        }

        /// <summary>
        /// Every feed path and the alt toggle require this claim to succeed before they change the
        /// machine.
        /// </summary>
        private static bool TryBecomeOwner(ZNetView view)
        {
            return NetAccess.TryClaim(view);
        }

        /// <summary>
        /// Kilns are recognised by display name: a name containing kiln or charcoal in any letter
        /// case counts. Both the Smelters and Kilns settings route through this test. A null
        /// smelter or a null name is not a kiln.
        /// </summary>
        private static bool IsKiln(Smelter smelter)
        {
            if (smelter == null)
            {
                return false;
            }

            string n = smelter.m_name ?? string.Empty;
            return n.IndexOf("kiln", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("charcoal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Radius 10 gives 10 × 5 = 50, and Radius 20 gives 100. Radius 4 gives 20, which is raised
        /// to the floor of 50, so the result is never below 50.
        /// </summary>
        private static float PlayerScanRadius()
        {
            float scaled = Radius.Value * 5f;
            return Mathf.Max(50f, scaled);
        }

        /// <summary>
        /// Per-frame driver for feed passes. One instance lives on the persistent object made in
        /// Init.
        /// </summary>
        private sealed class AutoConsumerBehaviour : MonoBehaviour
        {
            /// <summary>
            /// Seconds accumulated since the last pass. It only grows while every gate in Update
            /// passes, so time spent disabled or without a player does not count.
            /// </summary>
            private float _timer;

            private void Update()
            {
                if (!MasterEnabled || !MasterChests.Enabled)
                {
                    return;
                }

                if (Player.m_localPlayer == null || ZNetScene.instance == null)
                {
                    return;
                }

                // With IntervalSeconds at 5 and 60 frames per second, about 300 frames pass before
                // a pass runs. Any overshoot is dropped when the timer is reset to zero.
                _timer += Time.deltaTime;
                if (_timer < IntervalSeconds.Value)
                {
                    return;
                }

                _timer = 0f;
                RunPass(Player.m_localPlayer);
            }

            /// <summary>
            /// Each machine type is scanned with the same position and range, and machines are
            /// handled in scan order. Each scan result is copied into a list before it is walked.
            /// </summary>
            private static void RunPass(Player player)
            {
                Vector3 pos = player.transform.position;
                float range = PlayerScanRadius();

                // The smelter scan is skipped entirely when both smelter types are off. Otherwise
                // each smelter is classified and then filtered by its own setting.
                if (Smelters.Value || Kilns.Value)
                {
                    List<Smelter> got = new List<Smelter>(AreaScan.GetSmelters(pos, range));
                    for (int i = 0; i < got.Count; i++)
                    {
                        Smelter s = got[i];
                        bool kiln = IsKiln(s);
                        if (kiln && !Kilns.Value)
                        {
                            continue;
                        }
                        if (!kiln && !Smelters.Value)
                        {
                            continue;
                        }
                        TryFeedSmelter(s);
                    }
                }

                if (Fermenters.Value)
                {
                    List<Fermenter> got = new List<Fermenter>(AreaScan.GetFermenters(pos, range));
                    for (int i = 0; i < got.Count; i++)
                    {
                        TryFeedFermenter(got[i]);
                    }
                }

                if (CookingStations.Value)
                {
                    List<CookingStation> got = new List<CookingStation>(AreaScan.GetCookingStations(pos, range));
                    for (int i = 0; i < got.Count; i++)
                    {
                        TryFeedCookingStation(got[i]);
                    }
                }
            }

            /// <summary>
            /// Fuel is topped up before ore. Each unit is taken from the pool first and only then
            /// sent by RPC, so nothing is added without a matching removal.
            /// </summary>
            private static void TryFeedSmelter(Smelter smelter)
            {
                ZNetView view = smelter.m_nview;
                if (!AutoConsumerFeature.IsMachineEnabled(view) || !AutoConsumerFeature.TryBecomeOwner(view))
                {
                    return;
                }

                // The 0.1 margin treats a nearly full float level as full: with m_maxFuel at 10,
                // the loop keeps adding while fuel is below 9.9. The loop also stops when the
                // machine has no fuel item or the pool has none of it left.
                while (smelter.GetFuel() < smelter.m_maxFuel - 0.1f)
                {
                    if (smelter.m_fuelItem == null)
                    {
                        break;
                    }
                    string fuel = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                    if (!MasterChests.TryConsume(fuel, 1))
                    {
                        break;
                    }
                    view.InvokeRPC("RPC_AddFuel");
                }

                // Ore is added one unit per call until the queue reaches m_maxOre or no allowed
                // input is left in the pool.
                while (smelter.GetQueueSize() < smelter.m_maxOre)
                {
                    if (!TryAddOneOre(smelter, view))
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Conversions are tried in list order, and the first allowed input the pool can supply
            /// wins, so an earlier entry is fed every time while it lasts. Items are taken from the
            /// pool by shared item name, but the RPC carries the prefab name. Returns false when
            /// nothing could be added.
            /// </summary>
            private static bool TryAddOneOre(Smelter smelter, ZNetView view)
            {
                if (smelter.m_conversion == null)
                {
                    return false;
                }

                for (int i = 0; i < smelter.m_conversion.Count; i++)
                {
                    Smelter.ItemConversion conv = smelter.m_conversion[i];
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
                    if (MasterChests.TryConsume(shared, 1))
                    {
                        view.InvokeRPC("RPC_AddOre", prefab);
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Only an empty fermenter is fed, and at most one item goes in per pass.
            /// </summary>
            private static void TryFeedFermenter(Fermenter fermenter)
            {
                ZNetView view = fermenter.m_nview;
                if (!AutoConsumerFeature.IsMachineEnabled(view) || !AutoConsumerFeature.TryBecomeOwner(view))
                {
                    return;
                }

                if (fermenter.GetStatus() != Fermenter.Status.Empty)
                {
                    return;
                }

                if (fermenter.m_conversion == null)
                {
                    return;
                }

                for (int i = 0; i < fermenter.m_conversion.Count; i++)
                {
                    Fermenter.ItemConversion conv = fermenter.m_conversion[i];
                    if (conv?.m_from == null)
                    {
                        continue;
                    }

                    // The allowed check here takes the item data, while the smelter and cooking
                    // paths check by prefab name.
                    if (!fermenter.IsItemAllowed(conv.m_from.m_itemData))
                    {
                        continue;
                    }

                    string shared = conv.m_from.m_itemData.m_shared.m_name;
                    if (!MasterChests.TryConsume(shared, 1))
                    {
                        // An input the pool lacks moves on to the next conversion instead of
                        // ending the attempt.
                        continue;
                    }

                    // The RPC identifies the input by the stable hash of its prefab name.
                    int hash = StringExtensionMethods.GetStableHashCode(conv.m_from.name);
                    fermenter.m_nview.InvokeRPC("RPC_AddItem", hash, false);
                    return;
                }
            }

            /// <summary>
            /// Follows the same order as smelters: fuel first, then food, with each unit removed
            /// from the pool before its RPC is sent.
            /// </summary>
            private static void TryFeedCookingStation(CookingStation station)
            {
                ZNetView view = station.m_nview;
                if (!AutoConsumerFeature.IsMachineEnabled(view) || !AutoConsumerFeature.TryBecomeOwner(view))
                {
                    return;
                }

                // Stations without a fuel item skip straight to food. The 0.1 margin works as in
                // the smelter fuel loop.
                while (station.m_fuelItem != null && station.GetFuel() < station.m_maxFuel - 0.1f)
                {
                    string fuel = station.m_fuelItem.m_itemData.m_shared.m_name;
                    if (!MasterChests.TryConsume(fuel, 1))
                    {
                        break;
                    }
                    view.InvokeRPC("RPC_AddFuel");
                }

                // Food is added while a free slot remains. A full station, a negative slot index,
                // or TryAddOneFood finding nothing ends the loop.
                while (!station.IsStationFull() && station.GetFreeSlot() >= 0)
                {
                    if (!TryAddOneFood(station, view))
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Mirrors TryAddOneOre: the first allowed conversion whose input the pool supplies is
            /// taken from the pool and sent by prefab name.
            /// </summary>
            private static bool TryAddOneFood(CookingStation station, ZNetView view)
            {
                if (station.m_conversion == null)
                {
                    return false;
                }

                for (int i = 0; i < station.m_conversion.Count; i++)
                {
                    CookingStation.ItemConversion conv = station.m_conversion[i];
                    if (conv?.m_from == null)
                    {
                        continue;
                    }

                    string prefab = conv.m_from.name;
                    if (!station.IsItemAllowed(prefab))
                    {
                        continue;
                    }

                    string shared = conv.m_from.m_itemData.m_shared.m_name;
                    if (MasterChests.TryConsume(shared, 1))
                    {
                        view.InvokeRPC("RPC_AddItem", prefab, false);
                        return true;
                    }
                }

                return false;
            }
        }

        private static class Patches
        {
            /// <summary>
            /// Appends a line showing the machine's auto flag to the vanilla hover text, and shows
            /// an unset flag as on. Nothing is added when the feature is off or the view is not
            /// ready.
            /// </summary>
            private static void AppendHover(ZNetView view, ref string result)
            {
                if (!MasterEnabled || !NetAccess.IsReady(view))
                {
                    return;
                }

                bool on = view.GetZDO().GetBool(ZdoKey, true);
                result += "\n" + "[<color=yellow><b>$KEY_AltPlace</b></color>] " + "TorviRex auto: " + (on ? "on" : "off");
            }

            /// <summary>
            /// Shared body of the Interact prefixes. Returning true lets vanilla Interact run,
            /// which happens for held or plain interacts, for users other than the local player,
            /// and when the feature is off. For a local alt press it flips the ZDO flag, reports
            /// success through __result and returns false to skip vanilla. A failed claim also
            /// skips vanilla, but reports false and leaves the flag unchanged.
            /// </summary>
            private static bool HandleAltToggle(ZNetView view, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if (!MasterEnabled || hold || !alt || user != Player.m_localPlayer)
                {
                    return true;
                }

                if (!TryBecomeOwner(view))
                {
                    __result = false;
                    return false;
                }

                ZDO z = view.GetZDO();
                bool cur = z.GetBool(ZdoKey, true);
                z.Set(ZdoKey, !cur);
                __result = true;
                return false;
            }

            /// <summary>
            /// Hover and alt-toggle patches are applied to fermenters and cooking stations only.
            /// </summary>
            [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
            private static class Fermenter_GetHoverText_Patch
            {
                private static void Postfix(Fermenter __instance, ref string __result)
                {
                    AppendHover(__instance.m_nview, ref __result);
                }
            }

            [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
            private static class CookingStation_GetHoverText_Patch
            {
                private static void Postfix(CookingStation __instance, ref string __result)
                {
                    AppendHover(__instance.m_nview, ref __result);
                }
            }

            /// <summary>
            /// A prefix is used so the alt toggle can replace the vanilla interaction before it
            /// runs.
            /// </summary>
            [HarmonyPatch(typeof(Fermenter), "Interact")]
            private static class Fermenter_Interact_Patch
            {
                private static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt, ref bool __result)
                {
                    return HandleAltToggle(__instance.m_nview, user, hold, alt, ref __result);
                }
            }

            [HarmonyPatch(typeof(CookingStation), "Interact")]
            private static class CookingStation_Interact_Patch
            {
                private static bool Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, ref bool __result)
                {
                    return HandleAltToggle(__instance.m_nview, user, hold, alt, ref __result);
                }
            }
        }
    }
}
