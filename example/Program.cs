/*
 * Drives the feast-portion plug-in through a scripted session in one World. It reads the
 * registered portion prefab, then tries eating from feasts, dropping portions, taking up and
 * breaking feasts, and putting portions into chests and a tombstone, with settings changed through
 * World.Set and set back afterwards. Each try goes through Do, which moves the clock on, takes a
 * snapshot of the world, runs the action and prints what changed. The steps share w's player,
 * chest and tombstone, so their order matters: drops use portions taken earlier, and the chest is
 * destroyed only after the chest steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// Loads the plug-in as BepInEx does, sets out the game's world and does each
// of the plug-in's jobs once, as a player would, printing what came back.
public static class Program
{
    /// <summary>
    /// Set once in Main and read by Do, which counts servings and carried portions through it.
    /// </summary>
    private static World w;

    public static void Main()
    {
        w = new World();
        Player player = w.Player;
        // GetItemPrefab matches the stable hash of the name, so it gives null if no prefab was
        // registered under the piece's name plus "_Portion", and the next line throws.
        GameObject portion = ObjectDB.instance.GetItemPrefab(World.PortionName);
        ItemDrop.ItemData one = portion.GetComponent<ItemDrop>().m_itemData;
        // True only if the very same GameObject is in both ObjectDB and ZNetScene.
        Console.WriteLine("Registered " + portion.name + ": \"" + one.m_shared.m_name + "\", stack " + one.m_shared.m_maxStackSize
            + ", lasts " + one.m_shared.m_foodBurnTime + " s, icon " + one.m_shared.m_icons[0].name
            + ", in ZNetScene: " + (ZNetScene.instance.GetPrefab(portion.name) == portion));
        // The language and duration change before the name and burn time are read again; Set
        // reaches the same config entry, and assigning its Value raises SettingChanged.
        Localization.instance.SetLanguage("Russian");
        w.Set("02 Portions", "Duration", 10f);
        Console.WriteLine("Duration 10, Russian: \"" + one.m_shared.m_name + "\", lasts " + one.m_shared.m_foodBurnTime + " s");
        Localization.instance.SetLanguage("English");
        // Set back so later tries run with this duration.
        w.Set("02 Portions", "Duration", 30f);

        Feast f = w.Feast;
        Console.WriteLine("Hover: " + f.GetHoverText().Replace("\n", " | "));
        Do("Shift + E", () => f.Interact(player, false, true), f);
        Do("Shift + E", () => f.Interact(player, false, true), f);
        Do("Shift + E", () => f.Interact(player, false, true), f);
        Console.WriteLine("Hover: " + f.GetHoverText().Replace("\n", " | "));
        Do("E on the last serving", () => f.Interact(player, false, false), f);
        Humanoid greyling = new GameObject("Greyling").AddComponent<Humanoid>();
        // A fresh five-serving feast, so later tries start the same whatever earlier ones left.
        f = w.Place(5);
        // The greyling is a Humanoid but not a Player, so Player.m_localPlayer still refers to w's
        // player.
        Do("Shift + E by another than the local player", () => f.Interact(greyling, false, true), f);
        // Place sets feasts at z 1.5, so a player at z 5 stands 3.5 away, beyond the feast's
        // m_useDistance of 3.
        player.transform.position = new Vector3(0f, 0f, 5f);
        Do("Shift + E out of reach", () => f.Interact(player, false, true), f);
        player.transform.position = new Vector3();
        w.Set("01 General", "TakePortions", false);
        Do("Shift + E, TakePortions off", () => f.Interact(player, false, true), f);
        w.Set("01 General", "TakePortions", true);
        w.Set("02 Portions", "Cost", 4);
        Do("Shift + E, Cost 4, all four left", () => f.Interact(player, false, true), f);
        w.Set("02 Portions", "Cost", 2);

        // Ten units up, well above the ground at y 0.
        player.transform.position = new Vector3(0f, 10f, 0f);
        Do("Drop 1 portion in the air", () => player.DropItem(player.GetInventory(), w.Portions(), 1));
        player.transform.position = new Vector3();
        // A water level of 1 puts the player's ground at y 0 under water.
        ZoneSystem.instance.m_waterLevel = 1f;
        Do("Drop 1 portion over water", () => player.DropItem(player.GetInventory(), w.Portions(), 1));
        ZoneSystem.instance.m_waterLevel = 0f;
        // Humanoid.DropItem treats an amount of 0 or less as the whole stack.
        Do("Drop all 3 portions (amount 0)", () => player.DropItem(player.GetInventory(), w.Portions(), 0));
        f = w.Place(3);
        Do("Take up a feast with 3 left", () => player.RemovePiece(f.GetComponent<Piece>()), f);
        f = w.Place(5);
        Do("Take up a whole feast", () => player.RemovePiece(f.GetComponent<Piece>()), f);
        f = w.Place(3);
        w.Set("01 General", "LeftoversOnRemove", false);
        Do("Take up a feast with 3 left, LeftoversOnRemove off", () => player.RemovePiece(f.GetComponent<Piece>()), f);
        w.Set("01 General", "LeftoversOnRemove", true);
        f = w.Place(3);
        // Remove returns nothing, so the lambda returns true to fit Func<bool>.
        Do("Break a feast with 3 left", () => { f.GetComponent<WearNTear>().Remove(false); return true; }, f);

        Inventory chest = w.Chest.GetInventory();
        Do("Portion into the chest, AddItem(item)", () => chest.AddItem(one));
        Do("Portion into the chest, AddItem(item, pos)", () => chest.AddItem(one, new Vector2i(0, 0)));
        Do("Portion into the chest, AddItem(item, 1, x, y)", () => chest.AddItem(one, 1, 0, 0, false));
        Do("Bread into the chest", () => chest.AddItem(World.Bread.m_itemData));
        Do("Portion into the tombstone", () => w.Tomb.GetInventory().AddItem(one));
        // Dropping onto the portion's slot takes the swap branch, since bread and portion names
        // differ.
        InventoryGrid bag = new InventoryGrid(player.GetInventory());
        Do("Chest's bread dragged onto the portion's slot", () => bag.DropItem(chest, chest.GetItemAt(0, 0), 1, w.Portions().m_gridPos));
        Do("Chest's bread dragged onto an empty slot", () => bag.DropItem(chest, chest.GetItemAt(0, 0), 1, new Vector2i(7, 3)));
        w.Set("01 General", "KeepOutOfChests", false);
        Do("Portion into the chest, KeepOutOfChests off", () => chest.AddItem(one));
        w.Set("01 General", "KeepOutOfChests", true);
        // The Inventory kept in chest is still reachable after its GameObject is destroyed.
        Object.Destroy(w.Chest.gameObject);
        Do("Portion into a destroyed chest's inventory", () => chest.AddItem(one));
        // Reload writes each item by its drop prefab's name and rebuilds it from ObjectDB, so the
        // print shows what each saved name turns into.
        Inventory saved = new Inventory(2, 1);
        saved.AddItem(World.Food.m_itemData);
        saved.AddItem(one);
        World.Reload(saved);
        Console.WriteLine("A saved feast and portion loaded as: " + Localization.instance.Localize(saved.GetItemAt(0, 0).m_shared.m_name) + " ("
            + saved.GetItemAt(0, 0).m_dropPrefab.name + "), " + saved.GetItemAt(1, 0).m_shared.m_name + " ("
            + saved.GetItemAt(1, 0).m_dropPrefab.name + ")");

        w.Set("01 General", "DropAsFeast", false);
        Do("Drop 1 portion, DropAsFeast off", () => player.DropItem(player.GetInventory(), w.Portions(), 1));
        w.Set("01 General", "DropAsFeast", true);
        // Fill adds bread until AddItem fails, leaving no room for a portion.
        w.Fill();
        f = w.Place(5);
        Do("Shift + E, inventory full", () => f.Interact(player, false, true), f);
        f = w.Place(3);
        Do("Take up a feast with 3 left, inventory full", () => player.RemovePiece(f.GetComponent<Piece>()), f);
    }

    // One try, a couple of seconds after the last: what it returned, the feast's
    // servings left, the portions carried, the message shown, and what is new in the world.
    private static void Do(string what, Func<bool> action, Feast feast = null)
    {
        // Each try runs two seconds after the one before on the shared clock.
        Time.time += 2f;
        w.Player.m_lastMessage = "";
        // Taken before the action so Do can report the feasts and drops it makes.
        List<Feast> feasts = new List<Feast>(Object.FindObjectsOfType<Feast>());
        List<ItemDrop> items = new List<ItemDrop>(Object.FindObjectsOfType<ItemDrop>());
        string line = what + ": " + action();
        // The cast tests the reference itself, while Unity's == also counts a destroyed object as
        // null, which is reported as the tray being gone.
        if ((object)feast != null) line += ", " + w.Left(feast) + " servings left" + (feast == null ? ", tray gone" : "");
        ItemDrop.ItemData carried = w.Portions();
        // Portions gives null when none are carried, counted as 0.
        line += ", " + (carried != null ? carried.m_stack : 0) + " portions carried, " + w.Player.m_foods.Count
            + " servings eaten, message \"" + w.Player.m_lastMessage + "\"";
        foreach (Feast made in Object.FindObjectsOfType<Feast>())
            if (!feasts.Contains(made)) line += ", set out a feast of " + w.Left(made) + " at x " + made.transform.position.x;
        foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
            if (!items.Contains(drop)) line += ", dropped " + drop.m_itemData.m_stack + " " + drop.m_itemData.m_shared.m_name;
        Console.WriteLine(line);
    }
}
