// Does the loader's part: adds the plug-in to a GameObject (Awake), runs a few engine frames
// (Update), then destroys it (OnDestroy). The config file is written under the working folder.
using System;
using System.IO;
using BaseAndCraftingQoL;
using HarmonyLib;
using UnityEngine;

var host = new GameObject("BepInEx_Manager");
var plugin = host.AddComponent<BaseAndCraftingQoLPlugin>();
Console.WriteLine($"Config file: {Path.GetFullPath(plugin.Config.ConfigFilePath)}");
Console.WriteLine($"Patches applied: {Harmony.HasAnyPatches(BaseAndCraftingQoLPlugin.PluginGuid)}");
for (int frame = 0; frame < 3; frame++)
    EngineLoop.RunFrame(1f / 60f);
UnityEngine.Object.Destroy(host);
Console.WriteLine($"Unloaded after {Time.frameCount} frames; patches applied: {Harmony.HasAnyPatches(BaseAndCraftingQoLPlugin.PluginGuid)}");
