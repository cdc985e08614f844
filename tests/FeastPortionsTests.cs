using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from the host's world with the plug-in freshly loaded.
public abstract class WorldTest : IDisposable
{
    protected readonly World W = new World();

    protected ItemDrop.ItemData.SharedData Portion
    {
        get { return W.Db.GetItemPrefab("piece_FeastMeadows_Portion").GetComponent<ItemDrop>().m_itemData.m_shared; }
    }

    public void Dispose() { W.Unload(); }
}

public class LoadTests
{
    [Fact]
    public void LoadsEveryPatchAndUnpatchesOnDestroy()
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        World w;
        try { w = new World(); }
        finally { Console.SetOut(console); }
        Assert.Contains("FeastPortions 0.1.1 loaded.", log.ToString());
        Assert.DoesNotContain("failed", log.ToString());
        Assert.Equal(16, Harmony.GetAllPatchedMethods().Count());
        w.Unload();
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
        Assert.Same(portion, W.Scene.GetPrefab(portion.name));
        Assert.Same(portion, item.m_dropPrefab);
        Assert.Equal("Meadows feast portion", item.m_shared.m_name);
        Assert.Equal(5, item.m_shared.m_maxStackSize);
        Assert.Equal(1800f, item.m_shared.m_foodBurnTime);
        Assert.Equal(35f, item.m_shared.m_food);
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
        Assert.Equal(4, db.m_items.Count);
    }

    [Fact]
    public void DurationAndLanguageRedressThePortion()
    {
        Localization.instance.SetLanguage("Russian");
        W.Set("02 Portions", "Duration", 10f);
        Assert.Equal(600f, Portion.m_foodBurnTime);
        Assert.Equal("Кусочек: Meadows feast", Portion.m_name);
    }

    [Fact]
    public void IconKeepsOneSliceAndGreysTheRest()
    {
        Color[] pixels = Portion.m_icons[0].texture.GetPixels();
        Assert.Equal(World.Food.m_itemData.m_shared.m_icons[0].texture.GetPixels()[7], pixels[7]);   // row 0, col 7: -53 degrees
        Color grey = pixels[7 * 8];                                     // row 7, col 0: 143 degrees
        Assert.Equal(0.299f * 0.8f + 0.587f * 0.4f + 0.114f * 0.2f, grey.r, 4);
        Assert.Equal(grey.r, grey.b);
        Assert.Equal(0.3f, grey.a, 4);
    }
}
