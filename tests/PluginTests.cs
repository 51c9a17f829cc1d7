/*
 * Checks plugin loading: the config file written on start holds every feature toggle and hotkey,
 * each Harmony patch method is applied, and a setting edited in the file is what the feature
 * reads.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace TorviRex.Tests;

public class PluginTests
{
    public PluginTests() => World.Reset();

    [Fact]
    public void LoadingWritesEveryFeatureSettingAndAppliesEveryPatchClass()
    {
        var text = File.ReadAllText(World.Plugin.Config.ConfigFilePath);
        var toggles = new[]
        {
            "MasterChest", "ChestHover", "ChestSearch", "AutoStack", "AutoDeposit", "AutoLoot", "InstantLoot", "AutoBuild",
            "AutoCraft", "RepairFromChests", "FillFuel", "HarvestToChests", "PullMachineOutput",
        };
        // Every toggle in this list must be written as true, while AutoConsumer is checked
        // separately as false.
        foreach (var toggle in toggles)
            Assert.Contains("\n" + toggle + " = true", text);
        Assert.Contains("\nAutoConsumer = false", text);
        Assert.Contains("[AutoStack]", text);
        Assert.Contains("\nHotkey = F8", text);
        Assert.Contains("\nHotkey = E + LeftAlt", text);

        var patchClasses = typeof(TorviRexPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
        // Counts non-public static methods named Prefix or Postfix in the attributed classes and
        // compares that with the patches registered under the plugin's Guid, so each such method
        // must be applied exactly once.
        var patchMethods = patchClasses.Sum(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Count(m => m.Name is "Prefix" or "Postfix"));
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(info => info.Prefixes.Concat(info.Postfixes).Count(p => p.owner == TorviRexPlugin.Guid));
        Assert.Equal(27, patchClasses.Count);
        Assert.Equal(patchMethods, applied);
    }

    [Fact]
    public void AValueEditedInTheFileIsWhatTheFeatureReads()
    {
        var wood = World.Item("Wood");
        var chest = World.Chest(2f, 0f, false, (wood, 5));
        Assert.Equal("Chest\nWood x5", chest.GetHoverText());

        World.Set("Features", "ChestHover", "false");
        // A one-second frame lets the edited value reach the feature, after which the preview is
        // gone.
        UnityEngine.Engine.Frame(1f);
        Assert.Equal("Chest", chest.GetHoverText());
    }
}
