/*
 * Redirects beehive and sap collector harvests into the master-chest pool. A prefix on each
 * station's extract RPC passes the station's level, its product and a reset action to
 * TryDepositStationOutput. When the yield is deposited, the reset runs and vanilla extraction is
 * skipped. Otherwise vanilla runs and drops the items as usual. OnlyExistingStacks is handed to
 * the deposit call to limit which chests may take the items.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex.Features.Production
{
    /// <summary>
    /// Harvesting beehives / sap collectors deposits the yield into the master-chest pool
    /// first. If no master chest accepts the yield, vanilla drops spawn on the ground.
    /// </summary>
    internal sealed class HarvestToChestsFeature : IKingFeature
    {
        public const string ConfigSection = "HarvestToChests";

        private static ConfigEntry<bool> FeatureEnabled;
        private static ConfigEntry<float> Radius;
        private static ConfigEntry<bool> OnlyExistingStacks;

        public string Name => ConfigSection;

        public void Init(ConfigFile config, Harmony harmony)
        {
            FeatureEnabled = config.Bind(
                FeatureToggles.Section,
                ConfigSection,
                true,
                "When on (default), harvesting a beehive or sap collector deposits honey or sap straight into the master-chest pool instead of spawning piles on the ground (when a master chest can take the yield). When off, harvest behaves like vanilla and drops items on the ground. Requires Features.MasterChest and marked master chests. What you see: honey/sap appear in master storage and the station empties without ground drops. Other players see the chest contents update once synced.");
            Radius = config.Bind(
                ConfigSection,
                "Radius",
                15f,
                "Legacy unused setting kept for cfg compatibility. Harvest always deposits into the master-chest pool and ignores this radius. Default is 15. Changing it has no gameplay effect.");
            OnlyExistingStacks = config.Bind(
                ConfigSection,
                "OnlyExistingStacks",
                true,
                "When true (default), honey or sap deposits only into master chests that already hold that item. When false, any master chest with free space can receive the harvest. If no chest accepts the yield, vanilla ground drops still occur. Local preference; matching settings keep storage behavior consistent across clients.");

            foreach (var patch in AccessTools.InnerTypes(typeof(Patches)))
                harmony.PatchAll(patch);
            _ = Radius; // legacy cfg; harvest ignores radius
        }

        private static bool MasterEnabled => FeatureEnabled != null && FeatureEnabled.Value;

        /// <summary>
        /// Returns true only when the whole yield was deposited and the station was reset. An empty
        /// station, missing item data, an unready view or a failed claim return false before
        /// anything is deposited, leaving the extract to vanilla.
        /// </summary>
        private static bool TryDepositStationOutput(ZNetView view, int level, ItemDrop product, Action resetLevel)
        {
            if (level <= 0 || product == null || product.m_itemData?.m_shared == null)
            {
                return false;
            }

            if (!NetAccess.IsReady(view) || !NetAccess.TryClaim(view))
            {
                return false;
            }

            // Each level is scaled on its own and counts as at least one. Level 3 with ScaleDrops
            // returning 2 gives 6, and a result of 0 still counts 1 per level, giving 3. Without a
            // Game instance the total is simply the level.
            int total = level;
            if (Game.instance != null)
            {
                total = 0;
                for (int i = 0; i < level; i++)
                {
                    total += Mathf.Max(1, Game.instance.ScaleDrops(product.m_itemData, 1));
                }
            }

            // A rejected deposit leaves the level untouched, so the vanilla extract still has the
            // yield to drop.
            if (!MasterChests.TryDeposit(product.m_itemData, total, OnlyExistingStacks.Value))
            {
                return false;
            }

            // The reset runs only after a successful deposit, so the yield is not cleared without
            // being stored.
            resetLevel?.Invoke();
            return true;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
            private static class Beehive_RPC_Extract_Patch
            {
                private static bool Prefix(Beehive __instance)
                {
                    if (!MasterEnabled || __instance == null)
                    {
                        return true;
                    }

                    // The result is negated: a successful deposit returns false and skips the
                    // vanilla extract, which would otherwise also spawn drops.
                    return !TryDepositStationOutput(
                        __instance.m_nview,
                        __instance.GetHoneyLevel(),
                        __instance.m_honeyItem,
                        () => __instance.ResetLevel());
                }
            }

            [HarmonyPatch(typeof(SapCollector), "RPC_Extract")]
            private static class SapCollector_RPC_Extract_Patch
            {
                private static bool Prefix(SapCollector __instance)
                {
                    if (!MasterEnabled || __instance == null)
                    {
                        return true;
                    }

                    return !TryDepositStationOutput(
                        __instance.m_nview,
                        __instance.GetLevel(),
                        __instance.m_spawnItem,
                        () =>
                        {
                            __instance.ResetLevel();
                            // Sends the effects RPC to every peer after the reset. The beehive
                            // path does not do this.
                            __instance.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
                        });
                }
            }
        }
    }
}
