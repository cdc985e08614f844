using FeastPortions;
using UnityEngine;

// The host's part: the mod loader loads the plug-in, the game sets out its
// world. The prefabs (a feast item, its feast piece, bread) are made once, as
// the game's assets are; each World has its own ObjectDB, ZNetScene, player,
// placed feast, chest and tombstone. The example and the tests start here.
public class World
{
    public static readonly GameObject Prefabs = new GameObject("Prefabs");
    public static readonly ItemDrop Food;
    public static readonly ItemDrop Bread;
    public static readonly GameObject Piece;

    // The name the plug-in gives the feast's portion prefab.
    public static string PortionName { get { return Piece.name + "_Portion"; } }

    public readonly FeastPortionsPlugin Plugin;
    public readonly ObjectDB Db;
    public readonly ZNetScene Scene;
    public readonly Player Player;
    public readonly Feast Feast;
    public readonly Container Chest;
    public readonly Container Tomb;

    static World()
    {
        Prefabs.SetActive(false);
        Food = Item("FeastMeadows", "$item_feastmeadows", 35f, 10);
        Bread = Item("Bread", "Bread", 0f, 10);
        Piece = FeastPiece("piece_FeastMeadows", Food);
        Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[64];
        for (int i = 0; i < 64; i++) pixels[i] = new Color(0.8f, 0.4f, 0.2f, 1f);
        texture.SetPixels(pixels);
        texture.name = "feast_meadows";
        Food.m_itemData.m_shared.m_icons = new Sprite[] { Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f) };
        Localization.instance.AddWord("item_feastmeadows", "Meadows feast");
        Localization.instance.AddWord("piece_eat", "Eat");
        Localization.instance.AddWord("KEY_Use", "E");
        Localization.instance.AddWord("KEY_AltPlace", "Shift");
    }

    public World()
    {
        Time.time += 10f;   // a while into the game
        Localization.instance.SetLanguage("English");
        Plugin = new GameObject("BepInEx_Manager").AddComponent<FeastPortionsPlugin>();
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        Db = main.AddComponent<ObjectDB>();
        Db.m_items.Add(Food.gameObject);
        Db.m_items.Add(Bread.gameObject);
        Scene = main.AddComponent<ZNetScene>();
        Scene.m_prefabs.Add(Piece);
        main.AddComponent<ZoneSystem>();
        main.SetActive(true);
        Player = new GameObject("Player").AddComponent<Player>();
        Feast = Place(5);
        Chest = new GameObject("piece_chest").AddComponent<Container>();
        GameObject tomb = new GameObject("Player_tombstone");
        tomb.AddComponent<TombStone>();
        Tomb = tomb.AddComponent<Container>();
    }

    public static ItemDrop Item(string prefab, string name, float food, int stack)
    {
        GameObject go = new GameObject(prefab);
        go.transform.parent = Prefabs.transform;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_food = food;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        return drop;
    }

    // A feast piece placed with its food item, as the game builds it.
    public static GameObject FeastPiece(string name, ItemDrop food)
    {
        GameObject piece = new GameObject(name);
        piece.transform.parent = Prefabs.transform;
        piece.AddComponent<ZNetView>();
        piece.AddComponent<Feast>().m_foodItem = food;
        piece.AddComponent<Piece>().m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = food } };
        piece.AddComponent<WearNTear>();
        food.m_itemData.m_shared.m_buildPieces = new PieceTable();
        food.m_itemData.m_shared.m_buildPieces.m_pieces.Add(piece);
        return piece;
    }

    // A feast placed just in front of the player, with its servings left.
    public Feast Place(int servings)
    {
        Feast feast = Object.Instantiate(Piece, new Vector3(0f, 0f, 1.5f), Quaternion.identity).GetComponent<Feast>();
        feast.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_value, servings);
        return feast;
    }

    // The player's empty slots filled up with bread.
    public void Fill()
    {
        while (Player.GetInventory().AddItem(Bread.m_itemData)) continue;
    }

    public void Give(int portions)
    {
        Player.GetInventory().AddItem(PortionName, portions, 1, 0, 0L, "", false, true);
    }

    // The inventory saved and loaded again, as on the next login.
    public static void Reload(Inventory inventory)
    {
        ZPackage pkg = new ZPackage();
        inventory.Save(pkg);
        pkg.SetPos(0);
        inventory.Load(pkg);
    }

    public int Left(Feast feast)
    {
        return feast.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_value, feast.m_eatStacks);
    }

    public ItemDrop.ItemData Portions()
    {
        foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
            if (item.m_dropPrefab.name == PortionName) return item;
        return null;
    }

    // A setting changed as in the config file.
    public void Set<T>(string section, string key, T value)
    {
        Plugin.Config.Bind(section, key, value, "").Value = value;
    }

    // Taking the mod out (its GameObject destroyed) undoes its patches.
    public void Unload() { Object.Destroy(Plugin.gameObject); }
}
