/*
 * Exercises the per-station-type logistics settings. Defaults are chosen with sliders on the
 * galaxy screen in the main menu and written to the config file. They then shape the slot counts,
 * capacities and vehicle arrays of stations in the next game. The policy is stored with a save and
 * restored on load, and a save without its side file is read as legacy. Tests that change the
 * defaults reset them to zero slots and factor 1 before starting a fresh game, so later tests see
 * plain stations.
 */
using System.IO;
using System.Linq;
using crecheng.DSPModSave;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LogisticsTests
{
    /// <summary>
    /// Resolved on every access, so it follows the player's factory across game restarts.
    /// </summary>
    static PlanetFactory Factory => GameMain.mainPlayer.factory;
    static StationComponent Station(int id) => Factory.transport.stationPool[id];
    static UIGalaxySelect Galaxy => UIRoot.instance.galaxySelect;

    /// <summary>In the main menu: the galaxy screen's button, then the sliders and "Save defaults".</summary>
    internal static void SaveDefaults(int planetSlots, int starSlots, float planetFactor, float starFactor, int drones, int vessels)
    {
        // Ends any running game first so the galaxy screen is reached from the main menu, as the
        // summary requires.
        DSPGame.EndGame(); Host.Frame();
        Galaxy._Open(); Host.Frame();
        Galaxy.GetComponentsInChildren<Button>(true).First(b => b.name == "utilities-logistics-new-game").Press(); Host.Frame();
        // Slider indexes 0 to 5 take the parameters in declaration order; the extra frame lets the
        // values settle before saving.
        Host.Slide(0, planetSlots); Host.Slide(1, starSlots); Host.Slide(2, planetFactor); Host.Slide(3, starFactor); Host.Slide(4, drones); Host.Slide(5, vessels); Host.Frame();
        Host.Click("Save defaults for new games"); Host.Frame();
        Galaxy._Close(); Host.Frame();
    }

    [Fact]
    public void J11_SavedDefaultsShapeTheStationsOfANewGameAndTheSaveKeepsItsPolicy()
    {
        Start.NewGame();
        DSPGame.EndGame(); Host.Frame();
        Galaxy._Open(); Host.Frame();
        Assert.Contains(Galaxy.GetComponentsInChildren<Text>(true), t => t.text == "Essentials · Logistics");
        Galaxy.GetComponentsInChildren<Button>(true).First(b => b.name == "utilities-logistics-new-game").Press(); Host.Frame();
        Assert.True(Host.Shows("Logistics · next game"));
        // Closing the galaxy screen must also leave the settings panel closed.
        Galaxy._Close(); Host.Frame();
        Assert.False(Start.Plugin.PanelOpen);
        // Sets 8 planetary slots, 10 interstellar slots, capacity factors 2 and 3, 150 drones and
        // 20 vessels; the config file must then hold the matching keys.
        SaveDefaults(8, 10, 2, 3, 150, 20);
        var config = File.ReadAllText(Start.ConfigFile);
        Assert.Contains("PlanetaryProductSlots = 8", config); Assert.Contains("InterstellarCapacityMultiplier = 3", config); Assert.Contains("InterstellarVesselLimit = 20", config);

        DSPGame.StartGame(); Host.Frame();
        var planetary = Station(1);
        // With planet factor 2 each planetary slot holds 10000, and with star factor 3 each
        // interstellar slot holds 30000, so the unscaled capacities these assertions imply are
        // 5000 and 10000.
        Assert.Equal(8, planetary.storage.Length); Assert.All(planetary.storage, s => Assert.Equal(10000, s.max));
        Factory.NewStation(new Vector3(-20, 200, 0), 2104); Host.Frame();
        var stellar = Station(2);
        Assert.Equal(10, stellar.storage.Length); Assert.All(stellar.storage, s => Assert.Equal(30000, s.max));
        // Drone and vessel arrays may be larger than requested, hence >=; the dock disk positions
        // must match the 20 vessels exactly.
        Assert.True(stellar.workDroneDatas.Length >= 150); Assert.True(stellar.workShipDatas.Length >= 20); Assert.Equal(20, stellar.shipDiskPos.Length);
        // Slot 3 is lowered by hand before the 1000 extra storage is applied: untouched slots go
        // from 10000 to 12000, which is the bonus times factor 2, while the hand-set slot keeps
        // 4000.
        planetary.storage[3].max = 4000;
        GameMain.history.localStationExtraStorage = 1000; Host.Frame();
        Assert.Equal(12000, planetary.storage[0].max); Assert.Equal(4000, planetary.storage[3].max);
        Start.OpenPanel("Logistics");
        // During a game the panel shows the fixed policy, and every slider is drawn disabled.
        Assert.True(Host.Shows("Station settings are fixed for this game. Existing products and vehicles are preserved."));
        Assert.True(Host.Shows("Planetary product slots: 8"));
        Assert.All(Host.Drawn.Where(c => c.Kind == ControlKind.Slider), c => Assert.False(c.Enabled));
        Start.Plugin.ClosePanel();

        var window = UIRoot.instance.uiGame.stationWindow;
        window.OpenStation(2); Host.Frame();
        Assert.Equal(10, window.VisibleRows);
        // At a screen height of 800, OnStationIdChange rescales the window to (800 − 36) / 910 ≈
        // 0.8396, checked to four decimals; the height is set back to 1080 afterwards.
        var screen = (RectTransform)window.windowTrans.parent; screen.sizeDelta = new Vector2(1920, 800); window.OnStationIdChange();
        Assert.Equal((800 - 36) / 910f, window.windowTrans.localScale.x, 4);
        screen.sizeDelta = new Vector2(1920, 1080);
        window._Close();

        string save = Path.Combine(Start.Root, "station.dsv");
        ModSave.Save(save);
        // The defaults are changed to 3 slots between saving and loading, so the loaded game must
        // keep its saved policy (8 slots, star factor 3) and its stations.
        SaveDefaults(3, 3, 1, 1, 0, 0);
        ModSave.Load(save); Host.Frame();
        Assert.Equal(8, SolvaRio.StationSettings.PSlots); Assert.Equal(3f, SolvaRio.StationSettings.SFactor);
        Assert.Equal(8, Station(1).storage.Length); Assert.Equal(10, Station(2).storage.Length);

        // Without the .moddsv side file the same save loads as legacy: the policy reads 0 slots,
        // but the stations keep their 8 slots.
        File.Delete(save + ".moddsv");
        ModSave.Load(save); Host.Frame();
        Assert.Equal(0, SolvaRio.StationSettings.PSlots);
        Assert.Equal(8, Station(1).storage.Length);
        Start.OpenPanel("Logistics");
        Assert.True(Host.Shows("Legacy save: existing stations keep their individual slots and limits."));
        Start.Plugin.ClosePanel();
        SaveDefaults(0, 0, 1, 1, 0, 0);
        DSPGame.StartGame(); Host.Frame();
    }

    [Fact]
    public void StationsWithMoreThanSixSlotsReachTheirLaterSlots()
    {
        Start.NewGame();
        SaveDefaults(8, 0, 1, 1, 0, 0);
        DSPGame.StartGame(); Host.Frame();
        var s = Station(1);
        // Slots 6 and 7 exist only because the default was 8. The needs array is one longer than
        // the slot array, 9 entries, and entries 6 and 7 hold the items of the same-index slots.
        s.storage[7] = new StationStore { itemId = 1101, count = 100, max = 5000, localLogic = ELogisticStorage.Supply };
        s.storage[6] = new StationStore { itemId = 1102, count = 0, max = 5000, localLogic = ELogisticStorage.Demand };
        s.UpdateNeeds();
        Assert.Equal(9, s.needs.Length); Assert.Equal(1102, s.needs[6]); Assert.Equal(1101, s.needs[7]);
        // HasLocalSupply returns the slot index when stock covers the amount (100 ≥ 50) and −1
        // when it does not (100 < 500).
        Assert.Equal(7, s.HasLocalSupply(1101, 50)); Assert.Equal(-1, s.HasLocalSupply(1101, 500)); Assert.Equal(6, s.HasLocalDemand(1102, 10));
        // AddItem returns the amount taken in (30, so 130 in stock); TakeItem then removes 10,
        // leaving 120.
        Assert.Equal(30, s.AddItem(1101, 30, 0)); Assert.Equal(130, s.storage[7].count);
        int item = 1101, count = 10; s.TakeItem(ref item, ref count, s.needs, out _);
        Assert.Equal(1101, item); Assert.Equal(10, count); Assert.Equal(120, s.storage[7].count);
        // One item at the rear of a belt goes into its demand slot 6, and need entry 0 stays 0
        // because slot 0 is empty.
        var belt = new CargoPath(); belt.rear.Add(1102);
        s.UpdateInputSlots(new[] { belt });
        Assert.Equal(1, s.storage[6].count); Assert.Equal(0, s.needs[0]);
        SaveDefaults(0, 0, 1, 1, 0, 0);
        DSPGame.StartGame(); Host.Frame();
    }

    [Fact]
    public void PolicyRangesAndTheSaveSchemaRoundTrip()
    {
        // Construction rejects 13 planetary slots, 301 drones and a factor of 0.5 with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new SolvaRio.StationPolicy.Policy(13, 0, 1, 1, 0, 0));
        Assert.Throws<InvalidDataException>(() => new SolvaRio.StationPolicy.Policy(0, 0, 1, 1, 301, 0));
        Assert.Throws<InvalidDataException>(() => new SolvaRio.StationPolicy.Policy(0, 0, .5f, 1, 0, 0));
        // Stream layout: a leading int (45501 here), planet slots, star slots, planet factor, star
        // factor, drones, vessels, then a bool.
        var ms = new MemoryStream(); var w = new BinaryWriter(ms); w.Write(45501); w.Write(7); w.Write(9); w.Write(2.5f); w.Write(1f); w.Write(100); w.Write(12); w.Write(false);
        var p = SolvaRio.StationPolicy.Read(new BinaryReader(new MemoryStream(ms.ToArray())));
        Assert.Equal(7, p.PlanetSlots); Assert.Equal(2.5f, p.PlanetFactor); Assert.Equal(12, p.Vessels);
        // A MemoryStream over an array starts at position 0 and cannot grow, so both writes land
        // at the start and set the leading int to 1; Read must refuse that stream.
        var bad = new MemoryStream(ms.ToArray()); bad.WriteByte(0); bad.Position = 0; bad.Write(new byte[] { 1, 0, 0, 0 }, 0, 4); bad.Position = 0;
        Assert.Throws<InvalidDataException>(() => SolvaRio.StationPolicy.Read(new BinaryReader(bad)));
    }

    [Fact]
    public void AStationNeverShrinksOverAnOccupiedSlotAndBeltPicksGoInBlocksOfSix()
    {
        Start.NewGame();
        var s = Station(1);
        SolvaRio.StationPolicy.Current = new SolvaRio.StationPolicy.Policy(6, 0, 1, 1, 0, 0);
        SolvaRio.StationSettings.Configure(s);
        Assert.Equal(6, s.storage.Length);
        s.storage[5].itemId = 1101;
        SolvaRio.StationPolicy.Current = new SolvaRio.StationPolicy.Policy(2, 0, 1, 1, 0, 0);
        // Shrinking from 6 to 2 slots is refused because slot 5 holds an item, so the array stays
        // at 6.
        SolvaRio.StationSettings.Configure(s);
        Assert.Equal(6, s.storage.Length);
        var belt = new CargoPath(); belt.rear.Add(1210);
        // The match sits at index 7 of eight filter ids, past the first block of six, and the belt
        // still reports index 7.
        int got = belt.TryPickItemAtRear(new[] { 1, 2, 3, 4, 5, 6, 7, 1210 }, out int index, out _, out _);
        Assert.Equal(1210, got); Assert.Equal(7, index);
        DSPGame.StartGame(); Host.Frame();
    }
}
