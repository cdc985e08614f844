/*
 * xUnit tests for a plug-in that lets a player take servings from a feast as portion items, drop
 * them back out as feasts, and keep them out of chests. Each class that inherits WorldTest gets a
 * fresh World, with its player, feast, chest and tomb, and unloads it afterwards; LoadTests builds
 * its own World so it can capture console output. Parallel runs are switched off for the whole
 * assembly because the tests change static state that parallel tests would share: Console.Out,
 * Time.time, Localization.instance, ZoneSystem.instance and Harmony's global patch list.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from the host's world with the plug-in freshly loaded.
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own World, and Dispose
    /// unloads it when the test ends.
    /// </summary>
    protected readonly World W = new World();

    /// <summary>
    /// Looked up again on every read, so a test sees the name or burn time that a configuration
    /// change has just rewritten.
    /// </summary>
    protected ItemDrop.ItemData PortionItem
    {
        get { return W.Db.GetItemPrefab("piece_FeastMeadows_Portion").GetComponent<ItemDrop>().m_itemData; }
    }

    /// <summary>
    /// The last argument true asks for the alternate interaction, which the hover text shows as
    /// Shift + E.
    /// </summary>
    protected bool Alt(Feast feast) { return feast.Interact(W.Player, false, true); }

    public void Dispose() { W.Unload(); }
}

public class LoadTests
{
    [Fact]
    public void LoadsEveryPatchAndUnpatchesOnDestroy()
    {
        // Console output is redirected only while the World is built, and the finally block
        // restores it even if construction throws.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        World w;
        try { w = new World(); }
        finally { Console.SetOut(console); }
        Assert.Contains("FeastPortions 0.1.1 loaded.", log.ToString());
        Assert.DoesNotContain("failed", log.ToString());
        // Sixteen is the number of methods Harmony reports as patched while the plug-in is loaded,
        // so a patch that failed to apply would lower the count.
        Assert.Equal(16, Harmony.GetAllPatchedMethods().Count());
        w.Unload();
        // With the patches removed, the alternate interaction falls back to eating: the feast
        // drops from its 5 servings to 4 and no portion is added.
        w.Feast.Interact(w.Player, false, true);   // Shift + E eats again, as the game does
        Assert.Equal(4, w.Left(w.Feast));
        Assert.Null(w.Portions());
    }
}

public class RegistrationTests : WorldTest
{
    [Fact]
    public void FeastGetsOnePortionItem()
    {
        GameObject portion = W.Db.GetItemPrefab("piece_FeastMeadows_Portion");
        ItemDrop.ItemData item = portion.GetComponent<ItemDrop>().m_itemData;
        // The portion must be registered under the same object both in the item database and in
        // the scene's prefab lookup.
        Assert.Same(portion, W.Scene.GetPrefab(portion.name));
        Assert.Same(portion, item.m_dropPrefab);
        Assert.Equal("Meadows feast portion", item.m_shared.m_name);
        Assert.Equal(5, item.m_shared.m_maxStackSize);
        Assert.Equal(1800f, item.m_shared.m_foodBurnTime);
        Assert.Equal(35f, item.m_shared.m_food);
        // The portion has its own shared data, so rewriting its name or burn time leaves the feast
        // item unchanged.
        Assert.NotSame(World.Food.m_itemData.m_shared, item.m_shared);
    }

    [Fact]
    public void CopyOtherDBRegistersOnlyFeastsWithFood()
    {
        ItemDrop soup = World.Item("Soup", "Soup", 0f, 10);
        World.FeastPiece("piece_Soup", soup);
        ItemDrop hammer = World.Item("Hammer", "Hammer", 0f, 1);
        hammer.m_itemData.m_shared.m_buildPieces = new PieceTable();
        hammer.m_itemData.m_shared.m_buildPieces.m_pieces.Add(new GameObject("piece_table"));
        GameObject old = new GameObject("_OldMain");
        old.SetActive(false);
        ObjectDB other = old.AddComponent<ObjectDB>();
        other.m_items.AddRange(new GameObject[] { World.Food.gameObject, soup.gameObject, hammer.gameObject });
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        db.CopyOtherDB(other);
        Assert.NotNull(db.GetItemPrefab("piece_FeastMeadows_Portion"));
        // Four items are the three copied ones plus a single portion, so only one of the two
        // feasts gains a portion and the hammer adds nothing.
        Assert.Equal(4, db.m_items.Count);
    }

    [Fact]
    public void DurationAndLanguageRedressThePortion()
    {
        Localization.instance.SetLanguage("Russian");
        W.Set("02 Portions", "Duration", 10f);
        // A Duration of 10 gives 600 seconds, so the setting is read as minutes.
        Assert.Equal(600f, PortionItem.m_shared.m_foodBurnTime);
        Assert.Equal("Кусочек: Meadows feast", PortionItem.m_shared.m_name);
    }

    [Fact]
    public void IconKeepsOneSliceAndGreysTheRest()
    {
        Color[] pixels = PortionItem.m_shared.m_icons[0].texture.GetPixels();
        // The texture is 8 pixels wide, so index 7 is row 0, column 7, and index 56 below is row
        // 7, column 0.
        Assert.Equal(World.Food.m_itemData.m_shared.m_icons[0].texture.GetPixels()[7], pixels[7]);   // row 0, col 7: -53 degrees
        Color grey = pixels[7 * 8];                                     // row 7, col 0: 143 degrees
        // The expected grey is the Rec. 601 luma of the colour (0.8, 0.4, 0.2): 0.2392 + 0.2348 +
        // 0.0228 = 0.4968. It is written to all three channels at alpha 0.3.
        Assert.Equal(0.299f * 0.8f + 0.587f * 0.4f + 0.114f * 0.2f, grey.r, 4);
        Assert.Equal(grey.r, grey.b);
        Assert.Equal(0.3f, grey.a, 4);
    }
}

public class TakeAndEatTests : WorldTest
{
    private const string Eat = "Meadows feast\n[<color=yellow><b>E</b></color>] Eat";

    [Fact]
    public void ShiftETakesPortionsUntilTooLittleIsLeft()
    {
        // Each portion costs 2 servings: two takes bring the feast from 5 to 1 and stack 2
        // portions, without eating anything.
        Assert.True(Alt(W.Feast) && Alt(W.Feast));
        Assert.Equal(1, W.Left(W.Feast));
        Assert.Equal(2, W.Portions().m_stack);
        Assert.Equal("$msg_added Meadows feast portion", W.Player.m_lastMessage);
        Assert.Empty(W.Player.m_foods);
        // One serving is less than a portion's 2, so the third take is refused and the stack stays
        // at 2.
        Assert.False(Alt(W.Feast));
        Assert.Equal("Too little left to take - eat it here", W.Player.m_lastMessage);
        Assert.Equal(2, W.Portions().m_stack);
    }

    [Fact]
    public void RefusedOutOfReachWhenFullAndForOthers()
    {
        // At 4.5 units from the feast the take is refused as out of reach.
        W.Player.transform.position = new Vector3(0f, 0f, 4.5f);
        Assert.False(Alt(W.Feast));
        W.Player.transform.position = new Vector3();
        Assert.False(W.Feast.Interact(new GameObject("Greyling").AddComponent<Humanoid>(), false, true));
        // With a full inventory the take is refused before any serving is removed, so the feast
        // still holds all 5.
        W.Fill();
        Assert.False(Alt(W.Feast));
        Assert.Equal("$inventory_full", W.Player.m_lastMessage);
        Assert.Equal(5, W.Left(W.Feast));
        Assert.Null(W.Portions());
    }

    [Fact]
    public void TheLastServingTakenOrEatenRemovesTheTrayUnlessOff()
    {
        Feast feast = W.Place(2);
        Assert.True(feast.Interact(W.Player, false, false));
        Assert.True(W.Left(feast) == 1 && W.Player.m_foods.Count == 1 && W.Portions() == null);
        feast.Interact(W.Player, false, false);
        Feast taken = W.Place(2);
        // Unity's overloaded == reports a destroyed object as null. Taking the last 2 servings of
        // this feast destroys it, and eating the last serving destroyed the first feast.
        Assert.True(Alt(taken) && taken == null && feast == null);
        W.Set("01 General", "RemoveEmptyFeast", false);
        Feast kept = W.Place(2);
        // With removal off, the empty tray stays. The stack is 2 because it holds one portion
        // taken from each of the last two feasts.
        Assert.True(Alt(kept) && kept != null && W.Left(kept) == 0 && W.Portions().m_stack == 2);
    }

    [Fact]
    public void HoverTextShowsTheTakeLineWithinReachAndTakingOn()
    {
        Assert.Equal(Eat + "\n[<color=yellow><b>Shift + E</b></color>] Take a portion (2 servings)", W.Feast.GetHoverText());
        // A feast with only 1 serving shows the take line greyed out, without a key.
        Assert.Equal(Eat + "\n<color=#888888>Take a portion (2 servings)</color>", W.Place(1).GetHoverText());
        W.Player.transform.position = new Vector3(0f, 0f, 9f);
        Assert.Equal(Eat, W.Feast.GetHoverText());
        W.Player.transform.position = new Vector3();
        W.Set("01 General", "TakePortions", false);
        Assert.Equal(Eat, W.Feast.GetHoverText());
        // With taking off, Shift + E eats, exactly as E does.
        Assert.True(Alt(W.Feast));   // eats, as E does
        Assert.True(W.Left(W.Feast) == 4 && W.Player.m_foods.Count == 1 && W.Portions() == null);
    }
}

public class DropAndLeftoverTests : WorldTest
{
    private bool Drop(int amount) { return W.Player.DropItem(W.Player.GetInventory(), W.Portions(), amount); }

    [Fact]
    public void DroppedPortionsAreSetOutAsFeastsSideBySide()
    {
        W.Give(3);
        int before = Object.FindObjectsOfType<Feast>().Length;
        // With amount 0 the whole stack of three portions is dropped: its 6 servings become one
        // full feast of 5 and one of 1, set 0.6 units apart.
        Assert.True(Drop(0));
        Feast[] all = Object.FindObjectsOfType<Feast>();
        Assert.Equal(before + 2, all.Length);
        Assert.True(W.Left(all[before]) == 5 && W.Left(all[before + 1]) == 1 && W.Portions() == null);
        Assert.Equal(0.6f, Vector3.Distance(all[before].transform.position, all[before + 1].transform.position), 4);
    }

    [Fact]
    public void NoDropInTheAirOrOverWaterAndOffDropsAnItem()
    {
        W.Give(2);
        W.Player.transform.position = new Vector3(0f, 10f, 0f);
        Assert.False(Drop(1));
        Assert.Equal("$msg_cantdrop", W.Player.m_lastMessage);
        W.Player.transform.position = new Vector3();
        // Raising the water level above the player's feet makes the spot count as over water, so
        // the drop is refused and the stack is kept.
        ZoneSystem.instance.m_waterLevel = 1f;
        Assert.False(Drop(1));
        Assert.Equal(2, W.Portions().m_stack);
        ZoneSystem.instance.m_waterLevel = 0f;
        W.Set("01 General", "DropAsFeast", false);
        int feasts = Object.FindObjectsOfType<Feast>().Length;
        Assert.True(Drop(1));
        Assert.Equal(feasts, Object.FindObjectsOfType<Feast>().Length);
        // With DropAsFeast off, no feast is placed, and the portion falls as an ordinary item with
        // a stack of 1.
        Assert.Equal(1, Object.FindObjectsOfType<ItemDrop>().Last().m_itemData.m_stack);
    }

    [Fact]
    public void TakingUpAStartedFeastGivesThePortionsLeft()
    {
        // A started feast with 3 servings gives 1 portion, since each portion needs 2 servings.
        Assert.True(W.Player.RemovePiece(W.Place(3).GetComponent<Piece>()));
        Assert.Equal(1, W.Portions().m_stack);
        Assert.Equal("$msg_added Meadows feast portion", W.Player.m_lastMessage);
        W.Player.RemovePiece(W.Feast.GetComponent<Piece>());
        // Neither picking up the untouched feast nor removing this one without a player adds a
        // portion, so the stack is still 1 at the end.
        W.Place(3).GetComponent<WearNTear>().Remove(false);
        W.Set("01 General", "LeftoversOnRemove", false);
        W.Player.RemovePiece(W.Place(3).GetComponent<Piece>());
        Assert.Equal(1, W.Portions().m_stack);
    }

    [Fact]
    public void LeftoversForAFullInventoryAreSetOutAsAFeast()
    {
        W.Fill();
        Feast started = W.Place(3);
        W.Player.RemovePiece(started.GetComponent<Piece>());
        // The leftover portion cannot go into the full inventory, so its 2 servings are set out as
        // a new feast instead.
        Assert.True(started == null && W.Portions() == null);
        Assert.Equal(2, W.Left(Object.FindObjectsOfType<Feast>().Last()));
        Assert.Equal("$inventory_full", W.Player.m_lastMessage);
    }
}

public class ChestAndLoadTests : WorldTest
{
    private void Refused(bool added)
    {
        Assert.False(added);
        Assert.StartsWith("Feast portions stay with you", W.Player.m_lastMessage);
        // The message is cleared and the clock is moved on between checks, so each check reads the
        // message from its own call and never one left over.
        W.Player.m_lastMessage = null;
        Time.time += 2f;
    }

    [Fact]
    public void EveryAddItemFormKeepsPortionsOutOfChests()
    {
        Inventory chest = W.Chest.GetInventory();
        Refused(chest.AddItem(PortionItem));
        Refused(chest.AddItem(PortionItem, new Vector2i(0, 0)));
        Refused(chest.AddItem(PortionItem, 1, 0, 0, false));
        Assert.Empty(chest.GetAllItems());
        // Ordinary items still go into chests, and portions still go into the tomb and the
        // player's inventory.
        Assert.True(chest.AddItem(World.Bread.m_itemData) && W.Tomb.GetInventory().AddItem(PortionItem));
        Assert.True(W.Player.GetInventory().AddItem(PortionItem));
        W.Set("01 General", "KeepOutOfChests", false);
        Assert.True(chest.AddItem(PortionItem));
        W.Set("01 General", "KeepOutOfChests", true);
        Object.Destroy(W.Chest.gameObject);   // its record is dropped
        Assert.True(chest.AddItem(PortionItem));
    }

    [Fact]
    public void NoSwapOfAPortionIntoAChest()
    {
        Inventory chest = W.Chest.GetInventory();
        InventoryGrid bag = new InventoryGrid(W.Player.GetInventory());
        W.Give(1);
        chest.AddItem(World.Bread.m_itemData);
        ItemDrop.ItemData bread = chest.GetItemAt(0, 0);
        // Dropping the bread onto the portion's cell would swap the portion into the chest, so the
        // move is refused and both items stay where they were.
        Refused(bag.DropItem(chest, bread, 1, new Vector2i(0, 0)));
        Assert.True(chest.GetItemAt(0, 0) == bread && W.Portions().m_gridPos.x == 0);
        // The bread goes into an empty cell, so nothing is swapped back and the chest ends up
        // empty.
        Assert.True(bag.DropItem(chest, bread, 1, new Vector2i(1, 0)));
        Assert.Empty(chest.GetAllItems());
    }

    [Fact]
    public void LoadedFeastStaysAFeastAndPortionAPortion()
    {
        Inventory saved = new Inventory(2, 1);
        saved.AddItem(World.Food.m_itemData);
        saved.AddItem(PortionItem);
        // After reloading, each saved item must keep its own shared data and drop prefab, so a
        // feast is not read back as a portion or the other way round.
        World.Reload(saved);
        Assert.Same(World.Food.gameObject, saved.GetItemAt(0, 0).m_dropPrefab);
        Assert.Same(World.Food.m_itemData.m_shared, saved.GetItemAt(0, 0).m_shared);
        Assert.Same(PortionItem.m_shared, saved.GetItemAt(1, 0).m_shared);
        Assert.Same(PortionItem.m_dropPrefab, saved.GetItemAt(1, 0).m_dropPrefab);
    }
}
