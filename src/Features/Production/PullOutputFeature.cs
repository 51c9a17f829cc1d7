/*
 * Periodically moves finished output from nearby smelters, fermenters and cooking stations into
 * the master-chest pool. Init binds the settings and creates a persistent GameObject carrying
 * PullOutputBehaviour. Its Update adds up frame time and, once the interval has elapsed, runs one
 * pass around the local player. Each pass asks AreaScan for machines within the scan radius and
 * tries to pull from each one. A machine is touched only after NetAccess reports its network view
 * ready and the claim succeeds. Machine state is cleared only after MasterChests.TryDeposit
 * succeeds, so a failed deposit leaves the output in place.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex.Features.Production
{
    /// <summary>Scoops finished smelter / kiln / fermenter / cooking output near the player into the master-chest pool.</summary>
    internal sealed class PullOutputFeature : IKingFeature
    {
        public const string ConfigSection = "PullMachineOutput";

        /// <summary>
        /// Top-level switch bound under FeatureToggles.Section; it is null before Init, which
        /// MasterEnabled treats as off.
        /// </summary>
        private static ConfigEntry<bool> FeatureEnabled;
        private static ConfigEntry<float> Radius;
        private static ConfigEntry<float> IntervalSeconds;
        /// <summary>
        /// Read once per pass and handed to every TryDeposit call of that pass.
        /// </summary>
        private static ConfigEntry<bool> OnlyExistingStacks;

        public string Name => ConfigSection;

        public void Init(ConfigFile config, Harmony harmony)
        {
            FeatureEnabled = config.Bind(
                FeatureToggles.Section,
                ConfigSection,
                true,
                "When on (default), finished products from smelters, kilns, fermenters, and cooking stations near you are moved into the master-chest pool on a timer so you do not empty machines by hand. When off, output stays in the machine until you take it. Requires Features.MasterChest. Does not scoop player-dropped ground items — only machine output. In multiplayer, only the machine owner pulls; deposited items sync in master chests for everyone.");
            Radius = config.Bind(ConfigSection, "Radius", 10f,
                "Scales how far around you machines are scanned for finished output. Default is 10; effective scan is larger. Output always deposits into the master-chest pool. Local client setting.");
            IntervalSeconds = config.Bind(ConfigSection, "IntervalSeconds", 5f,
                "Seconds between automatic output-pull passes while you are nearby. Default is 5. Lower values empty machines faster; higher values scan less often. Local client setting.");
            OnlyExistingStacks = config.Bind(ConfigSection, "OnlyExistingStacks", true,
                "When true (default), machine output deposits only into master chests that already contain that product. When false, any master chest with space can receive it. Local preference; matching settings keep storage organization consistent across clients.");

            // The behaviour lives on its own GameObject that is kept across scene loads, so the
            // timer is not reset by a scene change.
            var go = new GameObject("TorviRex_PullMachineOutput");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PullOutputBehaviour>();
        }

        private static bool MasterEnabled => FeatureEnabled != null && FeatureEnabled.Value;

        private static float PlayerScanRadius()
        {
            // The radius is scaled by five with a floor of 50: the default 10 gives 50, 8 still
            // gives 50, and 20 gives 100.
            return Mathf.Max(50f, Radius.Value * 5f);
        }

        private sealed class PullOutputBehaviour : MonoBehaviour
        {
            /// <summary>
            /// Seconds accumulated since the last pass; it only advances while the feature, master
            /// chests, player and scene are all available.
            /// </summary>
            private float _timer;

            private void Update()
            {
                if (!MasterEnabled || !MasterChests.Enabled)
                    return;

                var player = Player.m_localPlayer;
                if (player == null || ZNetScene.instance == null)
                    return;

                _timer += Time.deltaTime;
                if (_timer < IntervalSeconds.Value)
                    return;

                // Resetting to zero rather than subtracting the interval discards the overshoot,
                // so one long frame cannot trigger back-to-back passes.
                _timer = 0f;
                RunPass(player);
            }

            private static void RunPass(Player player)
            {
                var origin = player.transform.position;
                float r = PlayerScanRadius();
                bool onlyExisting = OnlyExistingStacks.Value;

                // The three machine kinds are handled in a fixed order, each by its own pull
                // routine.
                foreach (var smelter in AreaScan.GetSmelters(origin, r))
                    TryPullSmelter(smelter, onlyExisting);

                foreach (var fermenter in AreaScan.GetFermenters(origin, r))
                    TryPullFermenter(fermenter, onlyExisting);

                foreach (var cook in AreaScan.GetCookingStations(origin, r))
                    TryPullCookingStation(cook, onlyExisting);
            }

            private static void TryPullSmelter(Smelter smelter, bool onlyExisting)
            {
                var nview = smelter.m_nview;
                // Nothing is read or written unless the network view is ready and TryClaim
                // succeeds, so only a claiming client changes the ZDO.
                if (!NetAccess.IsReady(nview) || !NetAccess.TryClaim(nview))
                    return;
                if (smelter.GetProcessedQueueSize() <= 0)
                    return;

                var zdo = nview.GetZDO();
                // A finished batch is stored in the ZDO as the source ore name plus a count, and
                // both must be present to pull anything.
                var oreName = zdo.GetString(ZDOVars.s_spawnOre, string.Empty);
                var spawnAmount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
                if (spawnAmount <= 0 || string.IsNullOrEmpty(oreName))
                    return;

                // The conversion is looked up by the ore name to find which item the batch
                // produces.
                var conversion = smelter.GetItemConversion(oreName);
                if (conversion?.m_to == null)
                    return;

                var item = conversion.m_to.m_itemData;
                if (!MasterChests.TryDeposit(item, spawnAmount, onlyExisting))
                    return;

                // Clearing both fields removes the pending batch, so the next pass will not
                // deposit it again.
                zdo.Set(ZDOVars.s_spawnOre, string.Empty);
                zdo.Set(ZDOVars.s_spawnAmount, 0);
            }

            private static void TryPullFermenter(Fermenter fermenter, bool onlyExisting)
            {
                var nview = fermenter.m_nview;
                if (!NetAccess.IsReady(nview) || !NetAccess.TryClaim(nview))
                    return;
                // Only a fermenter in the Ready status holds finished product.
                if (fermenter.GetStatus() != Fermenter.Status.Ready)
                    return;

                var contentId = fermenter.GetContent();
                var conversion = fermenter.GetItemConversion(contentId);
                if (conversion?.m_to == null)
                    return;

                // At least one item is deposited even if the conversion's produced count is zero
                // or negative.
                int count = Mathf.Max(1, conversion.m_producedItems);
                if (!MasterChests.TryDeposit(conversion.m_to.m_itemData, count, onlyExisting))
                    return;

                var zdo = nview.GetZDO();
                // Zeroing the content, the start time and the queued flag after the deposit leaves
                // the fermenter empty.
                zdo.Set(ZDOVars.s_content, 0);
                zdo.Set(ZDOVars.s_startTime, 0);
                zdo.Set(ZDOVars.s_cheatedQueued, false);
            }

            private static void TryPullCookingStation(CookingStation station, bool onlyExisting)
            {
                var nview = station.m_nview;
                if (!NetAccess.IsReady(nview) || !NetAccess.TryClaim(nview))
                    return;
                if (!station.HaveDoneItem())
                    return;
                if (station.m_slots == null)
                    return;

                // Each done slot is deposited as one item. A failed deposit skips only that slot,
                // and the loop goes on to the others.
                for (int i = 0; i < station.m_slots.Length; i++)
                {
                    station.GetSlot(i, out var item, out _, out _, out _);
                    if (string.IsNullOrEmpty(item) || !station.IsItemDone(item))
                        continue;

                    // A missing ObjectDB aborts the whole station, leaving the remaining slots for
                    // a later pass.
                    if (ObjectDB.instance == null)
                        return;
                    var prefab = ObjectDB.instance.GetItemPrefab(item);
                    if (prefab == null)
                        continue;
                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null)
                        continue;

                    if (!MasterChests.TryDeposit(drop.m_itemData, 1, onlyExisting))
                        continue;

                    // The slot is emptied locally, and the visual-clear RPC goes to everybody so
                    // no client keeps showing the cooked item.
                    station.SetSlot(i, string.Empty, 0f, CookingStation.Status.NotDone, false);
                    nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", new object[] { i, string.Empty });
                }
            }
        }
    }
}
