/*
 * Stand-in for the game's characters, items and inventory, which can't be had here. Plain: a
 * character's eye is 1.6 m above its position and it looks along its forward direction; an item
 * stack is identified by its shared name; inventory slots each hold one stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    public Vector3 GetLookDir() => transform.forward;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The piece under the build tool's crosshair.</summary>
    public Piece m_hoveringPiece;
    private bool m_attached;
    /// <summary>The transform the player is attached to.</summary>
    public Transform m_attachPoint;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    private void Update() => UpdateTeleport(Time.deltaTime);

    public bool IsAttached() => m_attached;

    public void AttachStart(Transform attachPoint)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
    }

    /// <summary>Removes the piece under the crosshair when both checks allow it, dropping its materials.</summary>
    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || !piece.CanBeRemoved() || !CheckCanRemovePiece(piece))
            return false;
        piece.DropResources();
        Destroy(piece.gameObject);
        return true;
    }

    /// <summary>A piece built at a crafting station needs one of that kind in range.</summary>
    public bool CheckCanRemovePiece(Piece piece)
    {
        return piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position) != null;
    }

    /// <summary>What a portal calls.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
            return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>Moves the player after 2 s; ends at once on a near teleport, after 8 s on a distant one, when the area is ready.</summary>
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
            return;
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            if ((!m_distantTeleport || m_teleportTimer > 8f) && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
                m_teleporting = false;
        }
    }
}

/// <summary>One swing of a melee weapon: it hits only the nearest collider in reach.</summary>
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 2f;
    public float m_attackRayWidth = 0.6f;

    public void DoMeleeAttack()
    {
        Vector3 dir = m_character.GetLookDir();
        RaycastHit[] hits = Physics.SphereCastAll(m_character.GetEyePoint(), m_attackRayWidth, dir, m_attackRange);
        if (hits.Length == 0)
            return;
        RaycastHit nearest = hits.OrderBy(h => h.distance).First();
        nearest.collider.GetComponentInParent<IDestructible>()?.Damage(new HitData
        {
            m_damage = m_weapon.m_shared.m_damages,
            m_toolTier = m_weapon.m_shared.m_toolTier,
            m_point = nearest.point,
            m_dir = dir,
            m_hitCollider = nearest.collider,
            m_attacker = m_character
        });
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Puts a stack of the item into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone(amount);
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;

        public ItemData Clone(int stack)
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_stack = stack;
            return clone;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public HitData.DamageTypes m_damages;
        public int m_toolTier;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height)
    {
        m_slots = width * height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Room counts the free part of each stack of the item and each empty slot.</summary>
    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        int room = (m_slots - m_inventory.Count) * shared.m_maxStackSize;
        room += m_inventory.Where(i => i.m_shared.m_name == shared.m_name).Sum(i => shared.m_maxStackSize - i.m_stack);
        return room >= stack;
    }

    /// <summary>Tops up the item's stacks, then fills empty slots; adds nothing when it doesn't all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount))
            return false;
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = data.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == data.m_shared.m_name))
        {
            int added = Math.Min(amount, max - item.m_stack);
            item.m_stack += added;
            amount -= added;
        }
        for (; amount > 0; amount -= max)
            m_inventory.Add(data.Clone(Math.Min(amount, max)));
        return true;
    }

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(i => i.m_shared.m_name == name);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
                m_inventory.Remove(item);
        }
    }
}

/// <summary>Comfort: 1, plus 1 in shelter, plus the comfort of each piece within 10 m.</summary>
public class SE_Rested
{
    /// <summary>The stand-in world has no roofs, so a player is never in shelter.</summary>
    public static int CalculateComfortLevel(Player player) => Comfort(false, player.transform.position);

    public static int CalculateComfortLevel(bool inShelter, Vector3 position) => Comfort(inShelter, position);

    private static int Comfort(bool inShelter, Vector3 position)
    {
        return (inShelter ? 2 : 1) + Piece.s_allPieces.Where(p => Vector3.Distance(p.transform.position, position) <= 10f).Sum(p => p.m_comfort);
    }
}
