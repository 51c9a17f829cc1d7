/*
 * Keeps nearby fireplaces fuelled from the master-chest pool. Init binds the settings and creates
 * a persistent object whose behaviour runs a pass every IntervalSeconds while the feature and
 * master chests are on and a local player exists. Each pass scans fireplaces around the player.
 * For each refillable fireplace it can claim, the pass removes one fuel unit from the pool and
 * sends an add-fuel RPC, repeating until the fire is full or the pool runs out. No Harmony patches
 * are registered.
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
    /// Nearby fireplaces/hearths auto-take wood or coal from the master-chest pool while the local
    /// player is within scan range.
    /// </summary>
    internal sealed class FillFuelFeature : IKingFeature
    {
        public const string ConfigSection = "FillFuel";

        private static ConfigEntry<bool> FeatureEnabled;
        private static ConfigEntry<float> Radius;
        private static ConfigEntry<float> IntervalSeconds;

        public string Name => ConfigSection;

        public void Init(ConfigFile config, Harmony harmony)
        {
            FeatureEnabled = config.Bind(
                FeatureToggles.Section,
                ConfigSection,
                true,
                "When on (default), nearby fireplaces, braziers, and hearths automatically take wood or coal from the master-chest pool so fires stay lit without you opening chests. When off, you fuel them manually. Requires Features.MasterChest and marked master chests. Fuel is not taken from your inventory. In multiplayer, only the fireplace owner feeds; chest removes sync so everyone sees fuel leave storage.");
            Radius = config.Bind(
                ConfigSection,
                "Radius",
                10f,
                "Scales how far around you fireplaces are scanned for auto-fuel. Default is 10; effective scan is larger (at least ~50m). Fuel always comes from the master-chest pool. Local client setting.");
            IntervalSeconds = config.Bind(
                ConfigSection,
                "IntervalSeconds",
                8f,
                "Seconds between automatic fuel-fill passes while you are nearby. Default is 8. Lower values top up fires sooner; higher values reduce how often chests are scanned. Local client setting.");

            GameObject go = new GameObject("TorviRex_FillFuel");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<FillFuelBehaviour>();
        }

        /// <summary>
        /// Reads as false until Init has bound the entry.
        /// </summary>
        private static bool MasterEnabled => FeatureEnabled != null && FeatureEnabled.Value;

        /// <summary>
        /// Uses the same scaling as AutoConsumer: Radius 10 gives 50 and Radius 30 gives 150. Any
        /// Radius under 10 is raised to the floor of 50.
        /// </summary>
        private static float PlayerScanRadius()
        {
            float scaled = Radius.Value * 5f;
            return Mathf.Max(50f, scaled);
        }

        private sealed class FillFuelBehaviour : MonoBehaviour
        {
            /// <summary>
            /// Advances only while the gates in Update pass, and is reset to zero after each pass,
            /// dropping any overshoot.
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

                _timer += Time.deltaTime;
                if (_timer < IntervalSeconds.Value)
                {
                    return;
                }

                _timer = 0f;
                RunPass(Player.m_localPlayer);
            }

            private static void RunPass(Player player)
            {
                Vector3 pos = player.transform.position;
                float range = PlayerScanRadius();
                List<Fireplace> found = new List<Fireplace>(AreaScan.GetFireplaces(pos, range));
                for (int i = 0; i < found.Count; i++)
                {
                    TryFill(found[i]);
                }
            }

            private static void TryFill(Fireplace fireplace)
            {
                // Fires that cannot be refilled, or that burn forever, never draw from the pool.
                if (fireplace == null || !fireplace.m_canRefill || fireplace.m_infiniteFuel)
                {
                    return;
                }

                if (fireplace.m_fuelItem == null || fireplace.m_fuelItem.m_itemData?.m_shared == null)
                {
                    return;
                }

                ZNetView view = fireplace.m_nview;
                // Feeding goes ahead only when the view is ready and the claim succeeds.
                if (!NetAccess.IsReady(view) || !NetAccess.TryClaim(view))
                {
                    return;
                }

                string fuel = fireplace.m_fuelItem.m_itemData.m_shared.m_name;
                while (true)
                {
                    // Fuel is reread from the ZDO each round rather than cached. Rounding up stops
                    // at a partly burned last unit: with m_maxFuel at 10, a level of 9.2 rounds to
                    // 10 and ends the loop, so no unit pushes the fire past its maximum.
                    float current = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                    if (Mathf.CeilToInt(current) >= fireplace.m_maxFuel)
                    {
                        break;
                    }

                    if (!MasterChests.TryConsume(fuel, 1))
                    {
                        break;
                    }

                    view.InvokeRPC("RPC_AddFuel");
                }
            }
        }
    }
}
