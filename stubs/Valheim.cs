// Stand-in for the game Valheim (assembly_valheim), which cannot be had here:
// only the types and members FeastPortions and its host call, in the global
// namespace as the game has them, doing their part of the game in plain C#.
// One peer: an RPC runs at once on this machine, sent by peer 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Lays the item in the world as a new object.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    // A copy never shares its item data with the original.
    internal override Component Copy()
    {
        ItemDrop copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodBurnTime;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A placed feast: each serving eaten at the table takes one of its m_eatStacks.
public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
    public int m_eatStacks = 5;
    public float m_useDistance = 3f;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        GetComponent<ZNetView>().InvokeRPC("RPC_TryEat");
        return true;
    }

    // The owner of the ZDO takes a serving when one is left and confirms it.
    private void RPC_TryEat(long sender)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        int left = zdo.GetInt(ZDOVars.s_value, m_eatStacks);
        if (left <= 0) return;
        zdo.Set(ZDOVars.s_value, left - 1);
        GetComponent<ZNetView>().InvokeRPC("RPC_EatConfirmation");
    }

    private void RPC_EatConfirmation(long sender)
    {
        Player.m_localPlayer.m_foods.Add(m_foodItem.m_itemData);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_foodItem.m_itemData.m_shared.m_name
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_eat");
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    // A new world's db takes the items of the one before.
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) { return Find(m_itemByHash, name); }

    // Prefabs are looked up by the stable hash of their name.
    internal static GameObject Find(Dictionary<int, GameObject> byHash, string name)
    {
        GameObject prefab;
        return byHash.TryGetValue(name.GetStableHashCode(), out prefab) ? prefab : null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) { return ObjectDB.Find(m_namedPrefabs, name); }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public void InvokeRPC(string method) { SendMessage(method, 0L); }
}

public class ZDO
{
    private static uint s_lastId;
    public readonly ZDOID m_uid = new ZDOID(++s_lastId);
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetInt(int hash, int defaultValue)
    {
        int value;
        return m_ints.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public void Set(int hash, int value) { m_ints[hash] = value; }
}

public struct ZDOID
{
    public readonly uint m_id;
    public ZDOID(uint id) { m_id = id; }
}

public static class ZDOVars
{
    public static readonly int s_value = "value".GetStableHashCode();
}

public static class StringExtensionMethods
{
    // The same on every machine and run, unlike string.GetHashCode (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() { return m_language; }
    public void SetLanguage(string language) { m_language = language; }
    public void AddWord(string key, string text) { m_words[key] = text; }

    // Each $word in the table is replaced by its text; others stay as they are.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", delegate(Match m)
        {
            string word;
            return m_words.TryGetValue(m.Groups[1].Value, out word) ? word : m.Value;
        });
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
    public string m_lastMessage;
    private Inventory m_inventory;

    protected virtual void Awake() { m_inventory = new Inventory(8, 4); }

    public Inventory GetInventory() { return m_inventory; }

    // Shown on the HUD in the game; kept here for whoever reads it.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_lastMessage = msg;
    }

    // Lays the amount of the item in the world in front of the character.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
        if (!inventory.RemoveItem(item, amount)) return false;
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public readonly List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    // Takes a placed piece up.
    public bool RemovePiece(Piece piece)
    {
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear == null) return false;
        wear.Remove(false);
        return true;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

// A width x height grid; an item stacks with those of its name up to m_maxStackSize.
public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // Room for more of the item: what its stacks lack and the empty slots.
    private int Room(ItemDrop.ItemData item)
    {
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other.m_shared.m_name == item.m_shared.m_name) room += other.m_shared.m_maxStackSize - other.m_stack;
        return room;
    }

    public bool CanAddItem(GameObject prefab, int stack)
    {
        return Room(prefab.GetComponent<ItemDrop>().m_itemData) >= stack;
    }

    // Onto the item's stacks first, then into empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name != item.m_shared.m_name) continue;
            int n = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += n;
            left -= n;
        }
        for (int y = 0; y < m_height && left > 0; y++)
            for (int x = 0; x < m_width && left > 0; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                int n = Math.Min(left, item.m_shared.m_maxStackSize);
                Put(item, n, x, y);
                left -= n;
            }
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) { return Put(item, item.m_stack, pos.x, pos.y); }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool pickedUp) { return Put(item, amount, x, y); }

    // The prefab's item by its name, through ObjectDB (quality, variant and crafter are not kept here).
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID,
        string crafterName, bool pickedUp, bool isNew)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        return AddItem(item) ? item : null;
    }

    // Into one slot: an empty one, or onto the same item with room for the amount.
    private bool Put(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
            return true;
        }
        if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
        there.m_stack += amount;
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    // Each item comes back from its prefab, found by name through ObjectDB.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            m_inventory.Add(item);
        }
    }
}

// An inventory's grid on screen, where items are dragged onto its slots.
public class InventoryGrid
{
    private readonly Inventory m_inventory;

    public InventoryGrid(Inventory inventory) { m_inventory = inventory; }

    public Inventory GetInventory() { return m_inventory; }

    // Onto an empty slot or the same item the amount moves; onto another item the two swap.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there != null && there.m_shared.m_name != item.m_shared.m_name)
        {
            fromInventory.GetAllItems().Remove(item);
            m_inventory.GetAllItems().Remove(there);
            there.m_gridPos = item.m_gridPos;
            item.m_gridPos = pos;
            m_inventory.GetAllItems().Add(item);
            fromInventory.GetAllItems().Add(there);
            return true;
        }
        return m_inventory.AddItem(item, amount, pos.x, pos.y, false) && fromInventory.RemoveItem(item, amount);
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory(m_width, m_height); }

    public Inventory GetInventory() { return m_inventory; }
}

public class TombStone : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public void Remove(bool blockDrop) { UnityEngine.Object.Destroy(gameObject); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel;

    private void Awake() { instance = this; }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public string ReadString() { return m_reader.ReadString(); }
    public void SetPos(int pos) { m_stream.Position = pos; }
}
