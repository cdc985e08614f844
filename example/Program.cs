using System;
using UnityEngine;

// Loads the plug-in as BepInEx does, sets out the game's world and does each
// of the plug-in's jobs once, as a player would, printing what came back.
public static class Program
{
    public static void Main()
    {
        World w = new World();
        GameObject portion = ObjectDB.instance.GetItemPrefab(World.Piece.name + "_Portion");
        ItemDrop.ItemData.SharedData shared = portion.GetComponent<ItemDrop>().m_itemData.m_shared;
        Console.WriteLine("Registered " + portion.name + ": \"" + shared.m_name + "\", stack " + shared.m_maxStackSize
            + ", lasts " + shared.m_foodBurnTime + " s, icon " + shared.m_icons[0].name
            + ", in ZNetScene: " + (ZNetScene.instance.GetPrefab(portion.name) == portion));
        Localization.instance.SetLanguage("Russian");
        w.Set("02 Portions", "Duration", 10f);
        Console.WriteLine("Duration 10, Russian: \"" + shared.m_name + "\", lasts " + shared.m_foodBurnTime + " s");
        Localization.instance.SetLanguage("English");
        w.Set("02 Portions", "Duration", 30f);
    }
}
