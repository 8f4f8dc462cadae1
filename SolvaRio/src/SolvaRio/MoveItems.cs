/*
 * Adds a move mode to the replicator window that swaps recipes between grid cells and stores the
 * result as a per-layout config string. Install stays inactive when the plugin with AstralGuid is
 * loaded; otherwise Init adds a toggle button, Open applies saved moves once per recipe array,
 * Click takes a source then a destination, and Save writes positions that differ from the recorded
 * baseline. While editing, recipe clicks and the craft button are captured, and Close leaves edit
 * mode. Grid indices encode page * 1000 + row * 100 + column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolvaRio;

internal static class MoveItems {
    /// <summary>
    /// When a plugin with this GUID is loaded, OwnsLayout is false and nothing is patched.
    /// </summary>
    internal const string AstralGuid = "com.jose.modjose.genesistest";
    private static bool active, editing;
    private static int picked;
    private static Text label;
    /// <summary>
    /// baseline holds each recipe's grid index before saved moves were applied; saved maps recipe
    /// id to the moved grid index.
    /// </summary>
    private static readonly Dictionary<int, int> baseline = new(), saved = new();
    private static ConfigFile config;
    private static ConfigEntry<string> setting;
    /// <summary>
    /// The recipe array the layout was last applied to; Open reapplies only when LDB hands out a
    /// different array.
    /// </summary>
    private static RecipeProto[] catalog;

    internal static bool OwnsLayout(IEnumerable<string> plugins) => !plugins.Contains(AstralGuid);
    internal static void Install(Harmony h, ConfigFile c) {
        active = OwnsLayout(Chainloader.PluginInfos.Keys);
        if (!active) return;
        config = c;
        bool genesis = Chainloader.PluginInfos.ContainsKey("org.LoShin.GenesisBook");
        // A separate config key is used when the GenesisOrder key applies, so each recipe set
        // keeps its own layout.
        setting = c.Bind("Recipe layout", genesis ? "GenesisOrder" : "VanillaOrder", "", "Local recipeID=fullGridIndex layout. Separate vanilla/Genesis layouts. Astral uses its own existing editor instead.");
        Parse(setting.Value, saved);
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnInit"), postfix: new HarmonyMethod(typeof(MoveItems), nameof(Init)) { priority = 0 });
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnOpen"), prefix: new HarmonyMethod(typeof(MoveItems), nameof(Open)) { priority = 0 });
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "OnRecipeMouseDown"), prefix: new HarmonyMethod(typeof(MoveItems), nameof(Click)) { priority = 900 });
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "OnOkButtonClick"), prefix: new HarmonyMethod(typeof(MoveItems), nameof(NoCraft)));
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnClose"), postfix: new HarmonyMethod(typeof(MoveItems), nameof(Close)));
    }
    /// <summary>
    /// Decodes grid as page, row, column: 2305 is page 2, row 3, column 5. Valid only if the page
    /// is a known tab and row and column lie inside the visible grid.
    /// </summary>
    internal static bool Valid(int grid, int columns, int rows, ISet<int> tabs) {
        int page = grid / 1000, row = grid % 1000 / 100, column = grid % 100;
        return grid > 0 && tabs.Contains(page) && row >= 1 && row <= rows && column >= 1 && column <= columns;
    }
    /// <summary>
    /// Reads "id=grid" pairs split by ';'. Malformed pairs, ids under 1 and grids under 1101 are
    /// dropped; a repeated id keeps the last value; null reads as empty.
    /// </summary>
    internal static void Parse(string text, IDictionary<int, int> into) {
        into.Clear();
        foreach (string part in (text ?? "").Split(';')) {
            var fields = part.Split('=');
            if (fields.Length == 2 && int.TryParse(fields[0], out int id) && id > 0 && int.TryParse(fields[1], out int grid) && grid >= 1101)
                into[id] = grid;
        }
    }
    /// <summary>
    /// Moves a recipe to grid, swapping with a single occupant; more than one occupant refuses the
    /// move. Both the recipe's current cell and the destination must be valid. Moving onto its own
    /// cell succeeds without change.
    /// </summary>
    internal static bool Move(RecipeProto[] recipes, int id, int grid, int columns, int rows, ISet<int> tabs) {
        var recipe = recipes?.FirstOrDefault(r => r != null && r.ID == id);
        if (recipe == null || !Valid(recipe.GridIndex, columns, rows, tabs) || !Valid(grid, columns, rows, tabs)) return false;
        if (recipe.GridIndex == grid) return true;
        var occupants = recipes.Where(r => r != null && r.ID != id && r.GridIndex == grid).ToArray();
        if (occupants.Length > 1) return false;
        int old = recipe.GridIndex;
        if (occupants.Length == 1) Place(occupants[0], old);
        Place(recipe, grid);
        return true;
    }
    /// <summary>
    /// Non-explicit recipes with exactly one result also move that item's grid index so both stay
    /// in the same cell.
    /// </summary>
    private static void Place(RecipeProto r, int grid) {
        r.GridIndex = grid;
        if (!r.Explicit && r.Results != null && r.Results.Length == 1) {
            var item = LDB.items.Select(r.Results[0]);
            if (item != null) item.GridIndex = grid;
        }
    }
    /// <summary>
    /// Derives columns and rows from the recipe background size in 46-unit cells, clamped to 1..30
    /// and 1..9; a 644-wide panel gives 14 columns.
    /// </summary>
    private static void Geometry(UIReplicatorWindow w, out int cols, out int rows, out HashSet<int> tabs) {
        cols = Mathf.Clamp(Mathf.RoundToInt(w.recipeBg.rectTransform.rect.width / 46f), 1, 30);
        rows = Mathf.Clamp(Mathf.RoundToInt(w.recipeBg.rectTransform.rect.height / 46f), 1, 9);
        tabs = new HashSet<int> { 1, 2 };
        // Known pages are 1 and 2 plus every page already used by a recipe, plus tab indices read
        // from tab buttons of that type name.
        foreach (var r in LDB.recipes.dataArray) if (r != null && r.GridIndex >= 1101) tabs.Add(r.GridIndex / 1000);
        foreach (var tab in w.GetComponentsInChildren<Component>(true)) {
            if (tab == null || tab.GetType().FullName != "CommonAPI.Systems.UITabButton") continue;
            var field = AccessTools.Field(tab.GetType(), "tabIndex");
            if (field != null) tabs.Add((int)field.GetValue(tab));
        }
    }
    /// <summary>
    /// Leaves edit mode, then applies the layout only when the recipe array changed.
    /// </summary>
    private static void Open(UIReplicatorWindow __instance) {
        if (!active || LDB.recipes?.dataArray == null) return;
        Close();
        var recipes = LDB.recipes.dataArray;
        if (catalog == recipes) return;
        catalog = recipes;
        Geometry(__instance, out int cols, out int rows, out var tabs);
        baseline.Clear();
        // The baseline is taken before saved moves run, so Save can tell moved recipes from
        // untouched ones.
        foreach (var r in recipes) if (r != null && Valid(r.GridIndex, cols, rows, tabs)) baseline[r.ID] = r.GridIndex;
        // Saved moves run in recipe id order, so swaps resolve the same way on every load.
        foreach (var entry in saved.OrderBy(p => p.Key)) Move(recipes, entry.Key, entry.Value, cols, rows, tabs);
    }
    /// <summary>
    /// Recipes back at their baseline cell lose their saved entry; recipes outside the baseline
    /// keep theirs. Entries are written sorted by id and the config file is saved.
    /// </summary>
    private static void Save() {
        foreach (var r in catalog) {
            if (r == null || !baseline.TryGetValue(r.ID, out int first)) continue;
            if (first != r.GridIndex) saved[r.ID] = r.GridIndex; else saved.Remove(r.ID);
        }
        setting.Value = string.Join(";", saved.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
        config.Save();
    }
    private static void UpdateLabel() { if (label != null) label.text = SyteTo.L10n.Text(editing ? (picked == 0 ? "Move: select source" : "Move: select destination") : "Move items"); }
    /// <summary>
    /// Adds the move button once, beside the instant-item switch; the name check prevents a second
    /// button on repeated init.
    /// </summary>
    private static void Init(UIReplicatorWindow __instance) {
        if (!active) return;
        var template = (AccessTools.Field(typeof(UIReplicatorWindow), "instantItemSwitch").GetValue(__instance) as Component)?.GetComponent<RectTransform>();
        if (template == null || template.parent.Find("JOSE mover") != null) return;
        var go = new GameObject("JOSE mover", typeof(RectTransform), typeof(Image), typeof(Button)); go.layer = template.gameObject.layer;
        var r = go.GetComponent<RectTransform>(); r.SetParent(template.parent, false); r.anchorMin = template.anchorMin; r.anchorMax = template.anchorMax; r.pivot = template.pivot; r.anchoredPosition = template.anchoredPosition + new Vector2(-39, -30); r.sizeDelta = new Vector2(108, 25);
        go.GetComponent<Image>().color = new Color(.13f, .43f, .55f, .95f);
        var t = new GameObject("label", typeof(RectTransform), typeof(Text)); t.layer = go.layer;
        var tr = t.GetComponent<RectTransform>(); tr.SetParent(r, false); tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = tr.offsetMax = Vector2.zero;
        label = t.GetComponent<Text>();
        var original = __instance.GetComponentsInChildren<Text>(true).FirstOrDefault(x => x.font != null);
        if (original != null) label.font = original.font;
        // The label ignores raycasts so clicks reach the button beneath it.
        label.fontSize = 13; label.alignment = TextAnchor.MiddleCenter; label.color = Color.white; label.raycastTarget = false;
        go.GetComponent<Button>().onClick.AddListener(() => { editing = !editing; picked = 0; UpdateLabel(); });
        UpdateLabel();
    }
    /// <summary>
    /// Replaces recipe mouse-down while editing. Any non-left press cancels the pending pick.
    /// </summary>
    private static bool Click(UIReplicatorWindow __instance, BaseEventData __0, int ___mouseRecipeIndex, int ___currentType, RecipeProto[] ___recipeProtoArray) {
        if (!active || !editing) return true;
        if (!(__0 is PointerEventData pointer) || pointer.button != PointerEventData.InputButton.Left) { picked = 0; UpdateLabel(); return false; }
        Geometry(__instance, out int cols, out int rows, out var tabs);
        int index = ___mouseRecipeIndex;
        // Clicks outside the visible grid or the current page's array are swallowed.
        if (index < 0 || index >= cols * rows || ___recipeProtoArray == null || index >= ___recipeProtoArray.Length) return false;
        var recipe = ___recipeProtoArray[index];
        // First click stores the recipe id; an empty cell leaves nothing picked.
        if (picked == 0) { if (recipe != null) picked = recipe.ID; UpdateLabel(); return false; }
        // The cell index becomes a grid index: 14 columns, index 17 on page 1 gives 1000 + 200 + 4
        // = 1204.
        int grid = ___currentType * 1000 + (index / cols + 1) * 100 + index % cols + 1;
        if (Move(catalog, picked, grid, cols, rows, tabs)) { Save(); AccessTools.Method(typeof(UIReplicatorWindow), "RefreshRecipeIcons").Invoke(__instance, null); }
        picked = 0; UpdateLabel(); return false;
    }
    /// <summary>
    /// Skips the craft button's handler while editing.
    /// </summary>
    private static bool NoCraft() => !active || !editing;
    /// <summary>
    /// Also used by Open to reset state on each window open.
    /// </summary>
    private static void Close() { editing = false; picked = 0; UpdateLabel(); }
}
