using BepInEx;
using HarmonyLib;
using TorviRex.Features.Production;

namespace TorviRex;

/// <summary>
/// The BepInEx entry point: one Harmony instance for every feature's patches, and each feature
/// started with the plug-in's config file. MasterChest goes first, since it binds
/// Features.MasterChest for every pool user and its hover line must precede ChestHover's.
/// </summary>
[BepInPlugin(Guid, "TorviRex", "1.0.0")]
public sealed class TorviRexPlugin : BaseUnityPlugin
{
    public const string Guid = "torvirex";

    private void Awake()
    {
        var harmony = new Harmony(Guid);
        IKingFeature[] features =
        {
            new MasterChestFeature(),
            new ChestHoverFeature(),
            new ChestSearchFeature(),
            new AutoStackFeature(),
            new AutoDepositFeature(),
            new AutoLootFeature(),
            new InstantLootFeature(),
            new AutoBuildFeature(),
            new AutoCraftFeature(),
            new RepairFromChestsFeature(),
            new FillFuelFeature(),
            new HarvestToChestsFeature(),
            new PullOutputFeature(),
            new AutoConsumerFeature(),
        };

        foreach (var feature in features)
        {
            Jotunn.Logger.LogInfo("Starting " + feature.Name);
            feature.Init(Config, harmony);
        }
    }
}
