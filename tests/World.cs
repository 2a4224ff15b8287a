using System;
using System.IO;
using BaseAndCraftingQoL;
using UnityEngine;
using Object = UnityEngine.Object;

// Patches, settings and Player.m_localPlayer are static: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BaseAndCraftingQoL.Tests
{
    /// <summary>
    /// Loads the plug-in as the loader does, from a fresh config file or the given one, with a
    /// net scene and a local player at the origin; disposing destroys everything, the plug-in too.
    /// </summary>
    internal sealed class World : IDisposable
    {
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", BaseAndCraftingQoLPlugin.PluginGuid + ".cfg");
        public readonly Player Player;

        public World(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Delete(ConfigPath);
            if (config != null)
                File.WriteAllText(ConfigPath, config);
            new GameObject("BepInEx_Manager").AddComponent<BaseAndCraftingQoLPlugin>();
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            Player = Player.m_localPlayer = Spawn<Player>("Player", default);
        }

        public static T Spawn<T>(string name, Vector3 position) where T : Component, new()
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        public static ItemDrop Item(string name, int maxStack)
        {
            ItemDrop item = Spawn<ItemDrop>(name, default);
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_maxStackSize = maxStack;
            return item;
        }

        public static void Frames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.RunFrame(deltaTime);
        }

        public void Dispose()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                Object.Destroy(go);
        }
    }
}
