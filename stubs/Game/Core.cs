// Stand-in for the game (Assembly-CSharp): game state, prototypes, storage, player and localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class DSPGame
{
    public static bool IsMenuDemo { get; set; }
    public static GameOption globalOption = new GameOption();
    /// <summary>Starts a new game in the small world, on the rocky planet.</summary>
    public static void StartGame()
    {
        if (GameMain.data != null) EndGame();
        var data = new GameData(); GameMain.data = data; data.NewGame(); Begin(data);
    }
    internal static void Begin(GameData data)
    {
        GameMain.data = data; GameMain.isRunning = true; data.ArrivePlanet(data.galaxy.planets[0]);
        UIRoot.instance?.uiGame.CreateOnce();
        data.mainPlayer.controller.actionBuild.Init(data.mainPlayer.factory);
    }
    /// <summary>Leaves the game for the main menu.</summary>
    public static void EndGame()
    {
        var data = GameMain.data; GameMain.isRunning = false; GameMain.data = null; data?.Destroy();
    }
}

public static class GameMain
{
    public static GameData data { get; internal set; }
    public static bool isRunning { get; internal set; }
    public static Player mainPlayer => data?.mainPlayer;
    public static PlanetData localPlanet => data?.localPlanet;
    public static GalaxyData galaxy => data?.galaxy;
    public static GameHistoryData history => data?.history;
    public static GPUInstancingManager gpuiManager { get; } = new GPUInstancingManager();
}

public static class VFInput
{
    public struct InputValue { public bool onDown, pressing, onUp; }
    public static bool inputing, onGUI;
    /// <summary>The confirm (left) mouse button this frame.</summary>
    public static InputValue _buildConfirm => new InputValue { onDown = Input.GetMouseButtonDown(0) && !mouseLeftUsed, pressing = Input.GetMouseButton(0) };
    static bool mouseLeftUsed;
    public static void UseMouseLeft() { mouseLeftUsed = true; }
    /// <summary>Called by the game at the start of each frame.</summary>
    public static void Reset() { mouseLeftUsed = false; onGUI = false; }
}

public static class UIRealtimeTip
{
    /// <summary>Every tip shown, newest last.</summary>
    public static readonly List<string> Shown = new List<string>();
    public static string Last => Shown.Count == 0 ? null : Shown[Shown.Count - 1];
    /// <summary>
    /// The sound and mode arguments are ignored here, and the tip text is only recorded and written
    /// to the console; the game's Popup shows the tip on screen.
    /// </summary>
    public static int Popup(string text, string sound, int mode) { Shown.Add(text); Console.WriteLine("[Tip] " + text); return Shown.Count; }
    public static int Popup(string text, bool sound, int mode = 0) => Popup(text, sound ? "ui-click-1" : "", mode);
}

public class Proto { public int ID; public string name = ""; public string Name => Localization.Translate(name); }
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    public T Select(int id) => dataArray?.FirstOrDefault(p => p != null && p.ID == id);
}
public class ItemProtoSet : ProtoSet<ItemProto> { }
public class RecipeProtoSet : ProtoSet<RecipeProto> { }

public class ItemProto : Proto
{
    public int StackSize = 100, BuildMode, GridIndex;
    public bool CanBuild;
    public string miningFrom = "";
    public Sprite iconSprite;
    public PrefabDesc prefabDesc;
}

public class RecipeProto : Proto
{
    public int GridIndex, TimeSpend = 60;
    public bool Explicit;
    public int[] Items = new int[0], ItemCounts = new int[0], Results = new int[0], ResultCounts = new int[0];
    public string madeFromString = "";
}

public static class LDB
{
    public static ItemProtoSet items { get; internal set; }
    public static RecipeProtoSet recipes { get; internal set; }
}

public class StorageComponent
{
    public struct GRID { public int itemId, filter, count, stackSize, inc; }
    public static int[] itemStackCount;
    public int id;
    public GRID[] grids;
    public bool changed;
    public StorageComponent(int size) { grids = new GRID[size]; }

    /// <summary>Fills the static stack table from the item prototypes.</summary>
    public static void LoadStatic()
    {
        itemStackCount = new int[12000];
        for (int i = 0; i < itemStackCount.Length; i++) itemStackCount[i] = 1000;
        foreach (var item in LDB.items.dataArray) itemStackCount[item.ID] = item.StackSize;
    }

    /// <summary>Reads grids written by Export; each slot keeps the stack size it was saved with.</summary>
    public void Import(BinaryReader r)
    {
        grids = new GRID[r.ReadInt32()];
        for (int i = 0; i < grids.Length; i++) { grids[i].itemId = r.ReadInt32(); grids[i].filter = r.ReadInt32(); grids[i].count = r.ReadInt32(); grids[i].inc = r.ReadInt32(); grids[i].stackSize = r.ReadInt32(); }
    }
    public void Export(BinaryWriter w)
    {
        w.Write(grids.Length);
        foreach (var g in grids) { w.Write(g.itemId); w.Write(g.filter); w.Write(g.count); w.Write(g.inc); w.Write(g.stackSize); }
    }

    public void SetFilterDirect(int gridIndex, int filterId, int stackSize)
    {
        grids[gridIndex].filter = filterId;
        grids[gridIndex].stackSize = stackSize;
    }

    /// <summary>Adds to slots holding the item, then to free slots; each slot up to its size.</summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        remainInc = inc;
        int added = 0;
        if (itemId <= 0 || count <= 0) return 0;
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < grids.Length; i++)
            {
                if (count == 0) break;
                if (pass == 0 ? grids[i].itemId != itemId : grids[i].itemId != 0 || (grids[i].filter != 0 && grids[i].filter != itemId)) continue;
                if (pass == 1) { grids[i].itemId = itemId; grids[i].stackSize = itemStackCount[itemId]; }
                int size = grids[i].stackSize;
                int space = size - grids[i].count;
                if (space <= 0) { if (grids[i].count == 0 && size <= 0) grids[i].itemId = 0; continue; }
                int n = space < count ? space : count;
                int part = remainInc * n / count;
                grids[i].count += n; grids[i].inc += part; remainInc -= part; count -= n; added += n;
            }
        }
        if (added > 0) NotifyStorageChange();
        return added;
    }

    public int TakeItem(int itemId, int count)
    {
        int taken = 0;
        for (int i = grids.Length - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId) continue;
            int n = Math.Min(count - taken, grids[i].count); grids[i].count -= n; taken += n;
            if (grids[i].count == 0) { grids[i].itemId = 0; grids[i].inc = 0; }
        }
        if (taken > 0) NotifyStorageChange();
        return taken;
    }
    public void NotifyStorageChange() { changed = true; }
    public void ResetOptimizationFlags() { }
}

public class Mecha { public StorageComponent reactorStorage = new StorageComponent(4), warpStorage = new StorageComponent(1); }

public class Player
{
    public int planetId;
    public StorageComponent package = new StorageComponent(40);
    public Mecha mecha = new Mecha();
    public PlayerController controller;
    public PlanetFactory factory => GameMain.localPlanet?.factory;
    public Player() { controller = new PlayerController(this); }
}

public class GameHistoryData
{
    public int blueprintLimit;
    public int localStationExtraStorage, remoteStationExtraStorage;
    public readonly HashSet<int> recipeUnlocked = new HashSet<int>();
    public bool RecipeUnlocked(int id) => recipeUnlocked.Contains(id);
}

public class Localization
{
    public class Language { public int lcId; public string name; }
    public static int CurrentLanguageLCID { get; private set; } = 1033;
    public static Language[] Languages;
    static Dictionary<string, int> names;
    static string[][] strings;
    /// <summary>Loads the string tables: one row per language, one column per key.</summary>
    public static void Load(Language[] languages, Dictionary<string, int> keys, string[][] rows) { Languages = languages; names = keys; strings = rows; }
    /// <summary>The game's language switch. A language without its own table reads the English one.</summary>
    public static void SwitchLanguage(int lcid) { CurrentLanguageLCID = lcid; }
    public static string Translate(string key)
    {
        if (key == null || names == null || !names.TryGetValue(key, out int index)) return key;
        int row = Array.FindIndex(Languages, l => l.lcId == CurrentLanguageLCID);
        if (row < 0) row = Array.FindIndex(Languages, l => l.lcId == 1033);
        return strings[row][index] ?? key;
    }
}
