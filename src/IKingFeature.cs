/*
 * Each feature supplies a name and a setup that receives config and Harmony.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace TorviRex
{
    internal interface IKingFeature
    {
        string Name { get; }
        void Init(ConfigFile config, Harmony harmony);
    }
}
