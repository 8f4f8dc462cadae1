// Stand-in for the game (Assembly-CSharp): the game's start (prototypes, string tables, camera and
// UI) and its per-frame loop (input flags, open windows, build tools, rendering).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GameLoop : MonoBehaviour
{
    public static DysonSwarm swarm = new DysonSwarm();

    static ItemProto Item(int id, string name, int stack, PrefabDesc desc = null, string mining = "") =>
        new ItemProto { ID = id, name = name, StackSize = stack, CanBuild = desc != null, BuildMode = desc != null ? 1 : 0, prefabDesc = desc, miningFrom = mining, GridIndex = 0 };
    static RecipeProto Recipe(int id, string name, int grid, string made, int time, int[] items, int[] counts, int[] results, int[] resultCounts) =>
        new RecipeProto { ID = id, name = name, GridIndex = grid, madeFromString = made, TimeSpend = time, Items = items, ItemCounts = counts, Results = results, ResultCounts = resultCounts };
    static Pose[] Sides(float d) => new[] { new Pose(new Vector3(0, 0, d), Quaternion.identity), new Pose(new Vector3(d, 0, 0), Quaternion.Euler(0, 90, 0)), new Pose(new Vector3(0, 0, -d), Quaternion.Euler(0, 180, 0)), new Pose(new Vector3(-d, 0, 0), Quaternion.Euler(0, 270, 0)) };

    /// <summary>Starts the game program at its main menu: data, string tables, camera, UI and loop.</summary>
    public static void Boot()
    {
        var items = new[] {
            Item(1001, "Iron Ore", 100, null, "Iron vein"), Item(1002, "Copper Ore", 100, null, "Copper vein"), Item(1101, "Iron Ingot", 100), Item(1102, "Magnet", 100),
            Item(1104, "Copper Ingot", 100), Item(1201, "Gear", 100), Item(1210, "Space Warper", 100),
            Item(2001, "Conveyor Belt", 300, new PrefabDesc { isBelt = true }), Item(2011, "Sorter", 50, new PrefabDesc { isInserter = true }),
            Item(2101, "Storage Mk.I", 50, new PrefabDesc { isStorage = true, storageSize = 30, slotPoses = Sides(1.5f) }),
            Item(2103, "Planetary Logistics Station", 10, new PrefabDesc { isStation = true, stationMaxItemKinds = 4, stationMaxItemCount = 5000, stationMaxDroneCount = 50, slotPoses = Sides(4f) }),
            Item(2104, "Interstellar Logistics Station", 10, new PrefabDesc { isStation = true, isStellarStation = true, stationMaxItemKinds = 5, stationMaxItemCount = 10000, stationMaxDroneCount = 50, stationMaxShipCount = 10, slotPoses = Sides(4f) }),
            Item(2303, "Assembling Machine Mk.I", 50, new PrefabDesc { slotPoses = Sides(1.5f) }),
        };
        var recipes = new[] {
            Recipe(1, "Iron Ingot", 1101, "Smelting Facility", 60, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }),
            Recipe(2, "Magnet", 1102, "Smelting Facility", 90, new[] { 1001 }, new[] { 1 }, new[] { 1102 }, new[] { 1 }),
            Recipe(3, "Copper Ingot", 1103, "Smelting Facility", 60, new[] { 1002 }, new[] { 1 }, new[] { 1104 }, new[] { 1 }),
            Recipe(5, "Gear", 1201, "Assembling Machine", 60, new[] { 1101 }, new[] { 1 }, new[] { 1201 }, new[] { 1 }),
            Recipe(6, "Space Warper", 1301, "Assembling Machine", 600, new[] { 1201, 1104 }, new[] { 2, 2 }, new[] { 1210 }, new[] { 1 }),
            Recipe(10, "Conveyor Belt", 2101, "Assembling Machine", 60, new[] { 1101, 1201 }, new[] { 2, 1 }, new[] { 2001 }, new[] { 3 }),
            Recipe(11, "Sorter", 2102, "Assembling Machine", 60, new[] { 1101, 1201 }, new[] { 1, 1 }, new[] { 2011 }, new[] { 1 }),
            Recipe(12, "Storage Mk.I", 2103, "Assembling Machine", 120, new[] { 1101 }, new[] { 4 }, new[] { 2101 }, new[] { 1 }),
            Recipe(13, "Assembling Machine Mk.I", 2104, "Assembling Machine", 120, new[] { 1101, 1201 }, new[] { 4, 8 }, new[] { 2303 }, new[] { 1 }),
            Recipe(14, "Planetary Logistics Station", 2201, "Assembling Machine", 1200, new[] { 1101, 1201 }, new[] { 40, 40 }, new[] { 2103 }, new[] { 1 }),
            Recipe(15, "Interstellar Logistics Station", 2202, "Assembling Machine", 1800, new[] { 2103, 1210 }, new[] { 1, 5 }, new[] { 2104 }, new[] { 1 }),
        };
        foreach (var r in recipes) if (r.Results.Length == 1) { var i = items.First(x => x.ID == r.Results[0]); if (i.GridIndex == 0) i.GridIndex = r.GridIndex; }
        LDB.items = new ItemProtoSet { dataArray = items }; LDB.recipes = new RecipeProtoSet { dataArray = recipes };
        StorageComponent.LoadStatic();

        var table = new Dictionary<string, string> {
            ["Iron Ore"] = "铁矿", ["Copper Ore"] = "铜矿", ["Iron Ingot"] = "铁块", ["Magnet"] = "磁铁", ["Copper Ingot"] = "铜块", ["Gear"] = "齿轮", ["Space Warper"] = "空间翘曲器",
            ["Conveyor Belt"] = "传送带", ["Sorter"] = "分拣器", ["Storage Mk.I"] = "小型储物仓", ["Planetary Logistics Station"] = "行星内物流运输站", ["Interstellar Logistics Station"] = "星际物流运输站",
            ["Assembling Machine Mk.I"] = "制造台 Mk.I", ["Smelting Facility"] = "熔炉", ["Assembling Machine"] = "制造台", ["Iron vein"] = "铁矿脉", ["Copper vein"] = "铜矿脉",
            ["Components"] = "组件", ["Buildings"] = "建筑", ["Options"] = "设置",
        };
        var keys = table.Keys.ToList(); keys.Add("jps:menu:title");
        var english = keys.Select(k => k == "jps:menu:title" ? "银河菜单" : k).ToArray();
        var chinese = keys.Select(k => k == "jps:menu:title" ? "银河菜单" : table[k]).ToArray();
        Localization.Load(new[] { new Localization.Language { lcId = 1033, name = "English" }, new Localization.Language { lcId = 2052, name = "简体中文" } },
            keys.Select((k, i) => new { k, i }).ToDictionary(x => x.k, x => x.i), new[] { english, chinese });

        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        GameCamera.main = cam; GameCamera.instance = new GameCamera();
        var root = new GameObject("UI Root", typeof(RectTransform)); ((RectTransform)root.transform).sizeDelta = new Vector2(1920, 1080);
        UIRoot.instance = root.AddComponent<UIRoot>();
        var game = UIRoot.instance.uiGame = root.AddComponent<UIGame>();
        game.replicator = UIReplicatorWindow.Create(root.transform);
        game.stationWindow = UIStationWindow.Create(root.transform);
        game.optionWindow = new GameObject("Option Window").AddComponent<UIOptionWindow>();
        UIRoot.instance.galaxySelect = UIGalaxySelect.Create(root.transform);
        new GameObject("Game Loop").AddComponent<GameLoop>();
    }

    /// <summary>Puts the camera at a height above the local planet's surface point, looking at its centre.</summary>
    public static void LookAt(Vector3 surfaceDirection, float height)
    {
        var planet = GameMain.localPlanet; var t = GameCamera.main.transform; var n = surfaceDirection.normalized;
        t.localPosition = n * (planet.realRadius + height);
        t.localRotation = Quaternion.LookRotation(-n, Mathf.Abs(n.y) > .99f ? Vector3.forward : Vector3.up);
    }

    void LateUpdate()
    {
        VFInput.inputing = FindObjectsOfType<InputField>().Any(f => f.isFocused);
        if (GameMain.isRunning)
        {
            var build = GameMain.mainPlayer.controller.actionBuild;
            var ui = UIRoot.instance.uiGame;
            ui.replicator._Update();
            if (build.inserterTool.active)
            {
                build.inserterTool.DeterminePreviews();
                if (build.inserterTool.CheckBuildConditions() && build.inserterTool.waitForConfirm && VFInput._buildConfirm.onDown) build.inserterTool.CreatePrebuilds();
            }
            if (build.blueprintCopyTool.active && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.V)) build.blueprintCopyTool.UseToPasteNow();
            if (build.activeTool != null && Input.GetKeyDown(KeyCode.Escape)) build.SetTool(null);
            GameMain.gpuiManager.Render();
            swarm.DrawModel(ERenderPlace.Universe); swarm.DrawPost(ERenderPlace.Universe); swarm.DrawModel(ERenderPlace.Starmap);
        }
        VFInput.Reset();
    }
}
