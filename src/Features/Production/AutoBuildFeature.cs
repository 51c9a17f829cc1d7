/*
 * Lets the local player build pieces whose materials are missing from the inventory, by patching
 * two Player methods through Harmony. Init binds both config entries first and then applies the
 * nested patches, so Radius is already set whenever a patch reads it. A failed CanBuild check is
 * turned into a pass when ProductionChestPull reports enough materials. Placement then pulls those
 * materials into the inventory before vanilla placement runs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TorviRex.Features.Production;

internal sealed class AutoBuildFeature : IKingFeature
{
    public const string ConfigSection = "AutoBuild";

    private static ConfigEntry<bool> FeatureEnabled;
    private static ConfigEntry<float> Radius;

    public string Name => ConfigSection;

    public void Init(ConfigFile config, Harmony harmony)
    {
        FeatureEnabled = config.Bind(
            FeatureToggles.Section,
            ConfigSection,
            true,
            "When on (default), placing build pieces can pull missing materials from the master-chest pool into your inventory before placement, so hammer pieces that need mats in master storage still place. When off, building uses only your inventory (vanilla). Requires Features.MasterChest. What you see: pieces place when mats exist in master chests; those stacks leave the chests. Other players see chest contents update after sync.");
        Radius = config.Bind(
            ConfigSection,
            nameof(Radius),
            20f,
            "Legacy unused setting kept for cfg compatibility. Build materials always come from the master-chest pool and ignore this radius. Default is 20. Changing it has no gameplay effect.");

        // InnerTypes lists the classes nested in Patches, and PatchAll(Type) applies the
        // HarmonyPatch attribute on each one.
        foreach (var patch in AccessTools.InnerTypes(typeof(Patches)))
            harmony.PatchAll(patch);
    }

    /// <summary>
    /// Shared gate for both patches. It is false before Init has bound the toggle, while the toggle
    /// is off, and for any Player other than the local one.
    /// </summary>
    private static bool IsActive(Player player)
    {
        return FeatureEnabled != null && FeatureEnabled.Value &&
               player != null && player == Player.m_localPlayer;
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        private static class HaveRequirementsPiece_Patch
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // A vanilla pass stands as it is, so chests are only checked when the inventory
                // alone falls short.
                if (__result)
                    return;

                if (!IsActive(__instance) || piece == null)
                    return;

                // Only CanBuild is widened; every other requirement mode keeps the vanilla answer.
                if (mode != Player.RequirementMode.CanBuild)
                    return;

                var chests = ProductionChestPull.GetChestsAround(__instance, Radius.Value);
                if (ProductionChestPull.HasRequirements(__instance, piece.m_resources, 1, 1, chests))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class TryPlacePiece_Patch
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Returning true runs the original TryPlacePiece untouched. In no-cost mode
                // nothing is pulled.
                if (!IsActive(__instance) || piece == null || __instance.NoCostCheat())
                    return true;

                var chests = ProductionChestPull.GetChestsAround(__instance, Radius.Value);
                // Materials reach the inventory before the original method runs, so vanilla
                // placement finds and consumes them as usual.
                if (!ProductionChestPull.TryPullMissingToInventory(__instance, piece.m_resources, 1, -1, 1, chests))
                {
                    // The original method is skipped by returning false, so __result must be set
                    // here to report the failure to the caller.
                    __result = false;
                    __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return false;
                }

                return true;
            }
        }
    }
}
