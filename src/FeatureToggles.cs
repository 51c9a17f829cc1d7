/*
 * Names the config section holding the features' on/off switches.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace TorviRex
{
    /// <summary>Shared config key prefixes.</summary>
    internal static class FeatureToggles
    {
        public const string Section = "Features";
    }
}
