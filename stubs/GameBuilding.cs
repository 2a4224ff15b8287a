/*
 * Stand-in for the game's built pieces, vehicles, stations and ore rocks, which can't be had here.
 * Each method that the mod patches does its plain game work, so a caller can see whether it ran;
 * the stations keep their contents in fields rather than in the network.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public bool m_canBeRemoved = true;
    public int m_comfort;
    /// <summary>The kind of station the piece is built at; null when none is needed.</summary>
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    private void Awake() => s_allPieces.Add(this);

    private void OnDestroy() => s_allPieces.Remove(this);

    public bool CanBeRemoved()
    {
        Ship ship = GetComponentInChildren<Ship>();
        return m_canBeRemoved && (ship == null || ship.CanBeRemoved());
    }

    /// <summary>Drops each material as one stack at the piece.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement req in m_resources)
            ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position, Quaternion.identity);
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
    /// <summary>When the wear work last ran.</summary>
    public float m_lastWearTime;
    private float m_createTime;
    /// <summary>Set when the piece's support must be worked out again; the mod reads it by reflection.</summary>
#pragma warning disable CS0414
    private bool m_clearCachedSupport;
#pragma warning restore CS0414

    private void Awake() => m_createTime = Time.time;

    private void Update() => UpdateWear(Time.time);

    public void UpdateWear(float time)
    {
        m_clearCachedSupport = false;
        m_lastWearTime = time;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);

    private void OnDestroy() => s_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        return s_allStations.Find(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
    }
}

public class Ship : MonoBehaviour
{
    public float m_boardRadius = 4f;
    /// <summary>The players aboard, counted each frame.</summary>
    private readonly List<Player> m_players = new List<Player>();

    private void Update()
    {
        m_players.Clear();
        m_players.AddRange(Player.s_players.Where(p => Utils.DistanceXZ(p.transform.position, transform.position) <= m_boardRadius));
    }

    public bool CanBeRemoved() => m_players.Count == 0;
}

public class Vagon : MonoBehaviour
{
}

public class Chair : MonoBehaviour
{
    /// <summary>Seats a player.</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player))
            return false;
        player.AttachStart(transform);
        return true;
    }
}

public class Fireplace : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    public bool IsBurning() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
}

public class LightFlicker : MonoBehaviour
{
    public static readonly List<LightFlicker> Instances = new List<LightFlicker>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    public void CustomUpdate()
    {
        GetComponent<Light>().intensity = 0.8f + 0.4f * Random.value;
    }
}

public class Smoke : MonoBehaviour
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();
    public float m_ttl = 10f;
    private float m_time;
    private float m_fadetime = 3f;

    private void Awake() => s_smoke.Add(this);

    private void OnDestroy() => s_smoke.Remove(this);

    public static int GetTotalSmoke() => s_smoke.Count;

    /// <summary>Lives m_ttl seconds, then fades for m_fadetime.</summary>
    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time > m_ttl + m_fadetime)
            Destroy(gameObject);
    }
}

public class Smelter : MonoBehaviour
{
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    private readonly List<string> m_queue = new List<string>();
    private float m_fuel;

    public int GetQueueSize() => m_queue.Count;

    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetQueueSize() >= m_maxOre)
            return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_queue.Add(item.m_shared.m_name);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuel > m_maxFuel - 1)
            return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_fuel += 1f;
        return true;
    }
}

public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    private string m_content = "";
    private float m_startTime;

    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty)
            return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_content = item.m_shared.m_name;
        m_startTime = Time.time;
        return true;
    }

    public string GetHoverText() => $"Fermenter ( {GetStatus()} )";

    private Status GetStatus()
    {
        if (m_content == "")
            return Status.Empty;
        return GetFermentationTime() < m_fermentationDuration ? Status.Fermenting : Status.Ready;
    }

    private double GetFermentationTime() => Time.time - m_startTime;

    private enum Status
    {
        Empty,
        Fermenting,
        Ready
    }
}

/// <summary>A rock of ore chunks, one per child collider, each with its own health.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public List<HitArea> m_hitAreas = new List<HitArea>();

    private void Awake()
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>())
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
    }

    public void Damage(HitData hit)
    {
        HitArea area = m_hitAreas.Find(a => a.m_collider == hit.m_hitCollider);
        if (area != null && hit.m_toolTier >= m_minToolTier)
            area.m_health -= hit.m_damage.m_pickaxe;
    }

    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }
}

/// <summary>
/// The Forge of Potential: upgrades an idol from the user's inventory for the upgrade materials.
/// A success raises the idol's quality; a failure costs the idol. Both use up the materials.
/// </summary>
public class PotentialForge : MonoBehaviour
{
    public float m_successChance = 0.5f;
    public Piece.Requirement[] m_upgradeMaterials = new Piece.Requirement[0];

    public bool UpgradeIdol(Humanoid user, ItemDrop.ItemData idol)
    {
        Inventory inventory = user.GetInventory();
        if (!inventory.GetAllItems().Contains(idol) || m_upgradeMaterials.Any(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
            return false;
        if (Random.value < m_successChance)
        {
            idol.m_quality++;
            ConsumeMaterials(inventory);
            return true;
        }
        OnUpgradeFailed(inventory, idol);
        return false;
    }

    private void OnUpgradeFailed(Inventory inventory, ItemDrop.ItemData idol)
    {
        inventory.RemoveItem(idol);
        ConsumeMaterials(inventory);
    }

    private void ConsumeMaterials(Inventory inventory)
    {
        foreach (Piece.Requirement req in m_upgradeMaterials)
            inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
    }
}
