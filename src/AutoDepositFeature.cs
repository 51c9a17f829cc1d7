/*
 * Moves ground item drops into master chests. AutoDepositBehaviour runs ScanNearLocalPlayer every
 * half second. The ItemDrop Awake postfix also schedules a one-frame-delayed attempt for each
 * newly spawned drop whose net view is ready. Both paths end in TryDepositDrop. Items a player
 * dropped are excluded through two marks: a local instance-ID table that expires after five
 * seconds, and a flag on the drop's ZDO. The DropItem and OnPlayerDrop patches set both marks.
 * Init must run first, since every path reads the static config entries it binds.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TorviRex.World;
using UnityEngine;

namespace TorviRex;

/// <summary>
/// Scoops nearby ground item drops into master chests. In MP, only the claiming peer may destroy/deposit
/// (<see cref="ZNetView.IsOwner"/> + <see cref="NetAccess.TryClaim"/>).
/// </summary>
internal sealed class AutoDepositFeature : IKingFeature
{
    /// <summary>
    /// Both flags are keys on the drop's ZDO rather than local state. This lets any peer that reads
    /// the drop's data see them, not only the peer that wrote them.
    /// </summary>
    private const string PlayerDropFlag = "TorviRex_PlayerDrop";
    private const string DepositedFlag = "TorviRex_Deposited";
    /// <summary>
    /// For example, a drop marked at Time.time 100 counts as a player drop locally until 105. After
    /// that, only the ZDO flag keeps it excluded.
    /// </summary>
    private const float PlayerDropTtlSeconds = 5f;
    private const float NearPlayerGraceSeconds = 2f;
    private const float NearPlayerIgnoreDistance = 1f;
    private const float ScanIntervalSeconds = 0.5f;

    /// <summary>Instance IDs of recently marked player drops, mapped to their expiry times.</summary>
    private static readonly Dictionary<int, float> PlayerDropExpirations = new Dictionary<int, float>();

    private static ConfigEntry<bool> _featureEnabled;
    private static ConfigEntry<float> _radius;
    private static ConfigEntry<bool> _onlyExistingStacks;
    /// <summary>
    /// True only between the Humanoid.DropItem prefix and postfix, and only when the dropper is a
    /// player. Any ItemDrop.DropItem call nested in that window is marked as a player drop.
    /// </summary>
    private static bool _recordingPlayerDrop;
    /// <summary>
    /// Time.time until which drops within one metre of the local player are skipped. For example, a
    /// pickup at 50 protects nearby drops until 52.
    /// </summary>
    private static float _localPickupGraceUntil;

    public string Name => "AutoDeposit";

    public void Init(ConfigFile config, Harmony harmony)
    {
        _featureEnabled = config.Bind(
            FeatureToggles.Section,
            "AutoDeposit",
            true,
            "When on (default), ground item drops near you are automatically moved into the master-chest pool. " +
            "Items you intentionally drop are never scooped up. When off, ground loot stays until you pick it up or another feature handles it. " +
            "Requires Features.MasterChest and marked master chests. " +
            "In multiplayer, only one peer deposits each drop (ownership claim), and chest contents sync so everyone sees the deposit.");

        _radius = config.Bind(
            "AutoDeposit",
            "Radius",
            12f,
            "How far (in meters, horizontal) around you the mod looks for ground ItemDrops to scoop. Default is 12. " +
            "Deposits always go into the master-chest pool — this radius does not limit which master chests receive items. Local client setting.");

        _onlyExistingStacks = config.Bind(
            "AutoDeposit",
            "OnlyExistingStacks",
            true,
            "When true (default), ground items deposit only into master chests that already contain that item type. " +
            "When false, any master chest with space can take the drop. Helps keep storage organized. " +
            "Local preference; matching settings across clients keep base behavior consistent.");

        harmony.PatchAll(typeof(Humanoid_DropItem_Patch));
        harmony.PatchAll(typeof(ItemDrop_DropItem_Patch));
        harmony.PatchAll(typeof(ItemDrop_OnPlayerDrop_Patch));
        harmony.PatchAll(typeof(Humanoid_Pickup_Patch));
        harmony.PatchAll(typeof(ItemDrop_Awake_Patch));

        // The host survives scene loads, so the periodic scan keeps running for the whole session
        // after Init.
        GameObject host = new GameObject("TorviRex_AutoDeposit");
        Object.DontDestroyOnLoad(host);
        host.AddComponent<AutoDepositBehaviour>();
    }

    private static void MarkPlayerDrop(ItemDrop drop)
    {
        if (drop == null)
            return;

        // The local mark is written before any network check. A drop whose view is not ready, or
        // that cannot be claimed, is still protected for the TTL.
        PlayerDropExpirations[drop.GetInstanceID()] = Time.time + PlayerDropTtlSeconds;

        ZNetView view = NetAccess.GetView(drop);
        if (!NetAccess.IsReady(view))
            return;

        ZDO zdo = view.GetZDO();
        if (zdo == null)
            return;

        // The ZDO flag is written only by the owner or a successful claimer. If the claim fails,
        // only the local TTL mark protects the drop.
        if (view.IsOwner() || NetAccess.TryClaim(view))
            zdo.Set(PlayerDropFlag, true);
    }

    private static bool IsPlayerDrop(ItemDrop drop)
    {
        if (drop == null)
            return false;

        PruneExpiredPlayerDrops();

        // The local table is consulted first. The ZDO flag is the fallback, which also catches
        // drops marked by another peer or after the local mark has expired.
        if (PlayerDropExpirations.ContainsKey(drop.GetInstanceID()))
            return true;

        ZNetView view = NetAccess.GetView(drop);
        if (!NetAccess.IsReady(view))
            return false;

        ZDO zdo = view.GetZDO();
        return zdo != null && zdo.GetBool(PlayerDropFlag);
    }

    private static void PruneExpiredPlayerDrops()
    {
        if (PlayerDropExpirations.Count == 0)
            return;

        float now = Time.time;
        // Expired keys are collected first, because removing entries while enumerating the
        // Dictionary would throw.
        List<int> expired = new List<int>();
        foreach (KeyValuePair<int, float> pair in PlayerDropExpirations)
        {
            if (pair.Value <= now)
                expired.Add(pair.Key);
        }

        foreach (int id in expired)
            PlayerDropExpirations.Remove(id);
    }

    private static bool IsNearLocalPlayerGrace(ItemDrop drop)
    {
        if (drop == null || Time.time >= _localPickupGraceUntil)
            return false;

        Player player = Player.m_localPlayer;
        if (player == null)
            return false;

        // This is a full 3D distance, unlike the scan radius, so height differences count here.
        return Vector3.Distance(player.transform.position, drop.transform.position) <= NearPlayerIgnoreDistance;
    }

    private static void TryDepositDrop(ItemDrop drop)
    {
        if (_featureEnabled == null || !_featureEnabled.Value || drop == null)
            return;

        if (drop.m_itemData?.m_shared == null)
            return;

        if (IsPlayerDrop(drop) || IsNearLocalPlayerGrace(drop))
            return;

        ZNetView view = NetAccess.GetView(drop);
        if (!NetAccess.IsReady(view))
            return;

        ZDO zdo = view.GetZDO();
        if (zdo == null)
            return;

        // This check runs before claiming, so an already-deposited drop is never claimed.
        if (zdo.GetBool(DepositedFlag))
            return;

        if (!view.IsOwner() && !NetAccess.TryClaim(view))
            return;

        // Both ZDO flags are read again now that this peer owns the drop. The decision then rests
        // on the owner's data rather than on what was read before the claim.
        if (zdo.GetBool(DepositedFlag) || zdo.GetBool(PlayerDropFlag))
            return;

        // A local player must exist even though the deposit does not use it, so a peer without one
        // never deposits.
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer == null)
            return;

        ItemDrop.ItemData data = drop.m_itemData;
        int totalStack = data.m_stack;
        if (totalStack <= 0)
            return;

        // The whole stack is offered at once. If TryDeposit returns false, nothing is flagged or
        // destroyed, and the drop is retried on the next scan.
        if (!MasterChests.TryDeposit(data, totalStack, _onlyExistingStacks.Value))
            return;

        // The flag is set before destroying, so any peer that reads this ZDO skips it, including
        // the Awake or scan path.
        zdo.Set(DepositedFlag, true);

        // ZNetScene.Destroy is preferred so the networked object is removed through the game's
        // network scene. A plain Unity destroy is used only when no scene instance exists.
        if (ZNetScene.instance != null)
            ZNetScene.instance.Destroy(drop.gameObject);
        else if (drop.gameObject != null)
            UnityEngine.Object.Destroy(drop.gameObject);
    }

    private static void ScanNearLocalPlayer()
    {
        if (_featureEnabled == null || !_featureEnabled.Value)
            return;

        Player player = Player.m_localPlayer;
        if (player == null)
            return;

        foreach (ItemDrop drop in AreaScan.GetGroundItems(player.transform.position, _radius.Value))
            TryDepositDrop(drop);
    }

    /// <summary>
    /// Lives on its own persistent GameObject; periodic scan around the local player.
    /// </summary>
    private sealed class AutoDepositBehaviour : MonoBehaviour
    {
        /// <summary>
        /// This starts at 0, so the first Update after the feature is enabled scans immediately.
        /// </summary>
        private float _nextScan;

        private void Update()
        {
            if (_featureEnabled == null || !_featureEnabled.Value)
                return;

            if (Time.time < _nextScan)
                return;

            // The next scan is scheduled from the current time. For example, a scan at 10.2 s sets
            // the next one for 10.7 s, so frame hitches never cause catch-up scans.
            _nextScan = Time.time + ScanIntervalSeconds;
            ScanNearLocalPlayer();
        }
    }

    // Records whether the current drop call comes from a player.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    private static class Humanoid_DropItem_Patch
    {
        private static void Prefix(Humanoid __instance)
        {
            _recordingPlayerDrop = __instance != null && __instance.IsPlayer();
        }

        /// <summary>
        /// Resetting here keeps later ItemDrop.DropItem calls made outside a player's DropItem from
        /// being marked.
        /// </summary>
        private static void Postfix()
        {
            _recordingPlayerDrop = false;
        }
    }

    // Marks drops spawned while a player drop is being recorded.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    private static class ItemDrop_DropItem_Patch
    {
        private static void Postfix(ItemDrop __result)
        {
            if (_recordingPlayerDrop && __result != null)
                MarkPlayerDrop(__result);
        }
    }

    /// <summary>
    /// This marks the drop unconditionally, independent of the recording window.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnPlayerDrop))]
    private static class ItemDrop_OnPlayerDrop_Patch
    {
        private static void Postfix(ItemDrop __instance)
        {
            MarkPlayerDrop(__instance);
        }
    }

    // Brief proximity grace after the local player picks something up.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    private static class Humanoid_Pickup_Patch
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // A failed pickup does not start the grace window.
            if (!__result)
                return;

            Player player = Player.m_localPlayer;
            // Only the local player's own pickups start the grace, because the window is checked
            // against the local player's position.
            if (player == null || __instance != player)
                return;

            _localPickupGraceUntil = Time.time + NearPlayerGraceSeconds;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class ItemDrop_Awake_Patch
    {
        private static void Postfix(ItemDrop __instance)
        {
            // A drop that spawns ready is deposited one frame later, once its spawner has set its
            // real stack and marked a player's own drop, and before the periodic scan reaches it;
            // this runs for every ItemDrop, not only those near the player.
            if (NetAccess.IsReady(NetAccess.GetView(__instance)))
                __instance.StartCoroutine(DepositNextFrame(__instance));
        }

        /// <summary>
        /// The coroutine runs on the drop itself, so Unity stops it if the drop is destroyed before
        /// the next frame.
        /// </summary>
        private static IEnumerator DepositNextFrame(ItemDrop drop)
        {
            yield return null;
            TryDepositDrop(drop);
        }
    }
}
