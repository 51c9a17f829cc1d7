// The example host does the loader's and the game's part: it sets up the game stand-in (scene,
// object database, a local player), adds the plug-in to a GameObject as BepInEx does and runs a
// few seconds of frames. The plug-in's log goes to the console; the host prints its config path.
using System.IO;
using BepInEx;
using TorviRex;
using UnityEngine;

Paths.ConfigPath = Path.Combine(System.Environment.CurrentDirectory, "BepInEx", "config");

new GameObject("_NetScene").AddComponent<ZNetScene>();
ObjectDB.instance = new ObjectDB();
Localization.instance = new Localization();
Game.instance = new Game();
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

var plugin = new GameObject("BepInEx_Manager").AddComponent<TorviRexPlugin>();
Engine.Run(3f);

System.Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
