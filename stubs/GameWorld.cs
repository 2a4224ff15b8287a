/*
 * Stand-in for the game's network objects, effects, hits and helpers, which can't be had here.
 * Plain: a ZDO is a local bag of values, ZNetScene creates an object for each ZDO it is handed,
 * and an effect is an empty named object placed in the world.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Vector3 m_position;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;

    public void Set(int hash, float value) => m_floats[hash] = value;
}

public struct ZDOID
{
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO { m_position = transform.position };

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    /// <summary>Every ZDO handed to a create call, created or not yet.</summary>
    private readonly HashSet<ZDO> m_known = new HashSet<ZDO>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public int NrOfInstances() => m_instances.Count;

    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame) => CreateObjects(currentNearObjects, maxCreatedPerFrame);

    public void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame) => CreateObjects(objects, maxCreatedPerFrame);

    /// <summary>True once every known ZDO within 64 m of the point has its object.</summary>
    public bool IsAreaReady(Vector3 point) => m_known.All(zdo => m_instances.ContainsKey(zdo) || Utils.DistanceXZ(zdo.m_position, point) > 64f);

    private void CreateObjects(List<ZDO> objects, int maxCreatedPerFrame)
    {
        m_known.UnionWith(objects);
        int created = 0;
        foreach (ZDO zdo in objects)
        {
            if (created >= maxCreatedPerFrame)
                break;
            if (m_instances.ContainsKey(zdo))
                continue;
            var go = new GameObject("ZNetView");
            go.transform.position = zdo.m_position;
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_zdo = zdo;
            m_instances[zdo] = view;
            created++;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        v0.y = v1.y;
        return Vector3.Distance(v0, v1);
    }
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces a $key by its translation, when there is one.</summary>
    public string Localize(string text) => m_translations.TryGetValue(text.TrimStart('$'), out string translated) ? translated : text;
}

public class EffectList
{
    /// <summary>The names of the effect objects to place.</summary>
    public string[] m_effectPrefabs = new string[0];

    public bool HasEffects() => m_effectPrefabs.Length > 0;

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID targetId)
    {
        return m_effectPrefabs.Select(effect =>
        {
            var go = new GameObject(effect);
            go.transform.position = basePos;
            go.transform.rotation = baseRot;
            go.transform.SetParent(baseParent);
            return go;
        }).ToArray();
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public Character m_attacker;

    public struct DamageTypes
    {
        public float m_pickaxe;
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}
