/*
 * Drives the stack-limit panel through the test host and checks the resulting limits in the item
 * table, the shared stack-count table, the player's inventory, a storage box and the config file.
 * Each test starts a new game, and the tests that apply custom limits end with Restore so later
 * tests see the original sizes. Apply and Restore wrap the panel steps, and Box is the storage
 * every slot check reads.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class StackTests
{
    /// <summary>
    /// The storage at index 1 of the first factory's pool; every slot assertion in these tests
    /// reads this same box.
    /// </summary>
    static StorageComponent Box => GameMain.data.factories[0].factoryStorage.storagePool[1];

    /// <summary>
    /// Field 0 takes the items and materials limit and field 1 the buildings limit; a frame runs
    /// before the click so the typed text is drawn first.
    /// </summary>
    static void Apply(string items, string buildings)
    {
        Start.OpenPanel("Stacks");
        Host.Type(0, items); Host.Type(1, buildings); Host.Frame();
        Host.Click("Apply stacks"); Host.Frame();
    }

    /// <summary>
    /// Closes the panel afterwards so the next test finds it shut.
    /// </summary>
    static void Restore() { Start.OpenPanel("Stacks"); Host.Click("Restore original limits"); Host.Frame(); Start.Plugin.ClosePanel(); }

    [Fact]
    public void J2_ApplyStacksSetsItemAndBuildingSizesEverywhere()
    {
        Start.NewGame();
        Box.AddItem(1201, 10, 0, out _);
        Apply("500", "100");
        Assert.Equal("Essentials: stack limits applied.", UIRealtimeTip.Last);
        Assert.All(LDB.items.dataArray, i => Assert.Equal(i.CanBuild ? 100 : 500, i.StackSize));
        Assert.Equal(500, StorageComponent.itemStackCount[1101]);
        Assert.Equal(100, StorageComponent.itemStackCount[2101]);
        Assert.Equal(500, GameMain.mainPlayer.package.grids.First(g => g.itemId == 1101).stackSize);
        Assert.Equal(500, Box.grids.First(g => g.itemId == 1201).stackSize);
        var config = File.ReadAllText(Start.ConfigFile);
        Assert.Contains("ItemsAndMaterials = 500", config); Assert.Contains("Buildings = 100", config);
        // Starting the game again must not undo the applied limit.
        DSPGame.StartGame(); Host.Frames(2);
        Assert.Equal(500, StorageComponent.itemStackCount[1101]);
        Restore();
    }

    [Fact]
    public void StackFieldsKeepDigitsClampTo30000AndAnEmptyFieldBlocksApply()
    {
        Start.NewGame();
        int before = LDB.items.Select(1101).StackSize;
        Start.OpenPanel("Stacks");
        // The letter is dropped, so "12a5" becomes "125", and 99999 is clamped to 30000.
        Host.Type(0, "12a5"); Host.Type(1, "99999"); Host.Frame(); Host.Frame();
        var fields = Host.Drawn.Where(c => c.Kind == ControlKind.Field).Select(c => c.Text).ToArray();
        Assert.Equal(new[] { "125", "30000" }, fields);
        Host.Type(1, ""); Host.Frame(); Host.Frame();
        Assert.False(Host.Drawn.First(c => c.Text == "Apply stacks").Enabled);
        // A disabled button must neither show a tip nor change any size.
        int tips = UIRealtimeTip.Shown.Count;
        Host.Click("Apply stacks"); Host.Frame();
        Assert.Equal(tips, UIRealtimeTip.Shown.Count);
        Assert.Equal(before, LDB.items.Select(1101).StackSize);
        Start.Plugin.ClosePanel();
    }

    [Fact]
    public void RestoreBringsBackTheOriginalSizesAndWritesZeros()
    {
        Start.NewGame();
        Apply("700", "70");
        Restore();
        Assert.Equal(100, LDB.items.Select(1101).StackSize);
        Assert.Equal(300, LDB.items.Select(2001).StackSize);
        Assert.Equal(100, StorageComponent.itemStackCount[1101]);
        var config = File.ReadAllText(Start.ConfigFile);
        // After a restore, both config entries read 0.
        Assert.Contains("ItemsAndMaterials = 0", config); Assert.Contains("Buildings = 0", config);
    }

    [Fact]
    public void AnOversizedSlotKeepsItsItemsAndAddItemFillsUpToTheCurrentLimit()
    {
        Start.NewGame();
        Apply("250", "50");
        // With a limit of 250, adding 260 fills slot 0 to 250 and puts the remaining 10 in slot 1.
        Box.AddItem(1101, 260, 0, out _);
        Assert.Equal(250, Box.grids[0].count); Assert.Equal(10, Box.grids[1].count);
        // Lowering the limit to 100 leaves slot 0 holding 250 with its old size of 250, while slot
        // 1 takes the new 100; adding 90 then lifts slot 1 from 10 to 100.
        Apply("100", "50");
        Assert.Equal(250, Box.grids[0].count); Assert.Equal(250, Box.grids[0].stackSize);
        Assert.Equal(100, Box.grids[1].stackSize);
        Assert.Equal(90, Box.AddItem(1101, 90, 0, out _));
        Assert.Equal(250, Box.grids[0].count); Assert.Equal(100, Box.grids[1].count);
        Apply("500", "50");
        // At 500, adding 400 puts 250 into slot 0 (250 to 500) and 150 into slot 1 (100 to 250).
        Assert.Equal(400, Box.AddItem(1101, 400, 0, out _));
        Assert.Equal(new[] { 500, 250 }, Box.grids.Take(2).Select(g => g.count));
        Restore();
    }

    [Fact]
    public void ImportedAndFilteredStoragesTakeTheCurrentLimits()
    {
        Start.NewGame();
        Apply("400", "40");
        var saved = new StorageComponent(2); saved.grids[0] = new StorageComponent.GRID { itemId = 1101, count = 5, stackSize = 100 };
        var ms = new MemoryStream(); using (var w = new BinaryWriter(ms)) saved.Export(w);
        var loaded = new StorageComponent(0); using (var r = new BinaryReader(new MemoryStream(ms.ToArray()))) loaded.Import(r);
        // The saved size of 100 is replaced by the current limit of 400.
        Assert.Equal(400, loaded.grids[0].stackSize);
        loaded.SetFilterDirect(1, 2101, 50);
        // The filter takes the buildings limit of 40, not the 50 that was passed.
        Assert.Equal(40, loaded.grids[1].stackSize);
        Restore();
    }
}
