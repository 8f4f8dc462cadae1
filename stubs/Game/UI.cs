// Stand-in for the game (Assembly-CSharp): the game's windows (replicator, station, galaxy select,
// options) built from uGUI objects, opened, updated and closed as the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ManualBehaviour : MonoBehaviour
{
    public bool active;
    public void _Create() { _OnCreate(); }
    public void _Init() { _OnInit(); }
    public void _Open() { active = true; gameObject.SetActive(true); _OnOpen(); }
    public void _Close() { active = false; _OnClose(); gameObject.SetActive(false); }
    public void _Update() { if (active) _OnUpdate(); }
    protected virtual void _OnCreate() { }
    protected virtual void _OnInit() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnUpdate() { }
    protected virtual void _OnClose() { }
}

/// <summary>
/// Empty in this stub, unlike the game's UIButton, which carries a uGUI Button and its tip
/// settings, so nothing here reacts to a click.
/// </summary>
public class UIButton : MonoBehaviour { }

internal static class UIBuild
{
    internal static GameObject Node(string name, Transform parent, Vector2 pos, Vector2 size, params Type[] types)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
        var r = (RectTransform)go.transform; r.SetParent(parent, false); r.anchoredPosition = pos; r.sizeDelta = size; return go;
    }
    internal static Text Label(string text, Transform parent, Vector2 pos, Vector2 size)
    {
        var t = Node("text", parent, pos, size, typeof(Text)).GetComponent<Text>(); t.text = text; t.font = GUI.skin.font; return t;
    }
}

public class UIReplicatorWindow : ManualBehaviour
{
    public Image recipeBg;
    UIButton instantItemSwitch;
    public UIButton typeButton1, typeButton2;
    int mouseRecipeIndex = -1;
    int currentType = 1;
    RecipeProto[] recipeProtoArray = new RecipeProto[14 * 9];
    public bool isInstantItem;
    public RecipeProto selectedRecipe;
    /// <summary>Recipes queued for hand-crafting and how often the window updated.</summary>
    public readonly List<RecipeProto> Crafting = new List<RecipeProto>();
    public int updates;

    public static UIReplicatorWindow Create(Transform parent)
    {
        var go = UIBuild.Node("Replicator Window", parent, Vector2.zero, new Vector2(700, 600));
        var w = go.AddComponent<UIReplicatorWindow>();
        UIBuild.Label("Replicator", go.transform, new Vector2(0, 280), new Vector2(200, 30));
        w.recipeBg = UIBuild.Node("recipe-bg", go.transform, new Vector2(-322, 207), new Vector2(644, 414), typeof(Image)).GetComponent<Image>();
        w.instantItemSwitch = UIBuild.Node("instant-item", go.transform, new Vector2(250, 260), new Vector2(80, 24), typeof(UIButton)).GetComponent<UIButton>();
        w.typeButton1 = UIBuild.Node("type-1", go.transform, new Vector2(-300, 240), new Vector2(90, 24), typeof(UIButton)).GetComponent<UIButton>();
        UIBuild.Label("Components", w.typeButton1.transform, Vector2.zero, new Vector2(90, 24));
        w.typeButton2 = UIBuild.Node("type-2", go.transform, new Vector2(-200, 240), new Vector2(90, 24), typeof(UIButton)).GetComponent<UIButton>();
        UIBuild.Label("Buildings", w.typeButton2.transform, Vector2.zero, new Vector2(90, 24));
        go.SetActive(false);
        return w;
    }
    protected override void _OnInit() { RefreshRecipeIcons(); }
    protected override void _OnOpen() { mouseRecipeIndex = -1; RefreshRecipeIcons(); }
    protected override void _OnUpdate() { updates++; if (Input.GetKeyDown(KeyCode.Return) && selectedRecipe != null) OnOkButtonClick(0, true); }
    protected override void _OnClose() { selectedRecipe = null; }
    /// <summary>Lays the current type's recipes out by grid index: row and column give the cell.</summary>
    void RefreshRecipeIcons()
    {
        recipeProtoArray = new RecipeProto[14 * 9];
        foreach (var r in LDB.recipes.dataArray)
        {
            if (r.GridIndex / 1000 != currentType || !(isInstantItem || GameMain.history == null || GameMain.history.RecipeUnlocked(r.ID))) continue;
            int row = r.GridIndex % 1000 / 100 - 1, col = r.GridIndex % 100 - 1;
            if (row >= 0 && row < 9 && col >= 0 && col < 14) recipeProtoArray[row * 14 + col] = r;
        }
    }
    public void OnTypeButtonClick(int type) { currentType = type; RefreshRecipeIcons(); }
    /// <summary>A left click selects the recipe under the mouse.</summary>
    public void OnRecipeMouseDown(BaseEventData evt)
    {
        if (evt is PointerEventData p && p.button == PointerEventData.InputButton.Left && mouseRecipeIndex >= 0) selectedRecipe = recipeProtoArray[mouseRecipeIndex];
    }
    /// <summary>Hand-crafts the selected recipe.</summary>
    public void OnOkButtonClick(int whatever, bool button_enable) { if (selectedRecipe != null) Crafting.Add(selectedRecipe); }
    /// <summary>The player's mouse over a recipe cell, then a click with a button.</summary>
    public void ClickRecipe(int index, PointerEventData.InputButton button)
    {
        mouseRecipeIndex = index; var e = new PointerEventData { button = button }; OnRecipeMouseDown(e);
    }
    public RecipeProto RecipeAt(int index) => recipeProtoArray[index];
}

public class UIStationStorage : MonoBehaviour
{
    public UIStationWindow stationWindow;
    public int index;
    /// <summary>
    /// Empty in this stub; the game's storage row sets up its own widgets when it is created.
    /// </summary>
    public void _Create() { }
}

public class UIStationWindow : ManualBehaviour
{
    UIStationStorage[] storageUIs;
    public UIStationStorage storageUIPrefab;
    public RectTransform windowTrans;
    public int stationId;
    public static UIStationWindow Create(Transform parent)
    {
        var go = UIBuild.Node("Station Window", parent, Vector2.zero, new Vector2(600, 600));
        var w = go.AddComponent<UIStationWindow>(); w.windowTrans = (RectTransform)go.transform;
        w.storageUIPrefab = UIBuild.Node("storage", go.transform, new Vector2(40, -90), new Vector2(500, 70), typeof(UIStationStorage)).GetComponent<UIStationStorage>();
        w.storageUIPrefab.gameObject.SetActive(false);
        go.SetActive(false);
        return w;
    }
    /// <summary>Builds the five storage rows from the prefab.</summary>
    protected override void _OnCreate()
    {
        storageUIs = new UIStationStorage[5];
        for (int i = 0; i < 5; i++) { var s = UnityEngine.Object.Instantiate(storageUIPrefab, storageUIPrefab.transform.parent); ((RectTransform)s.transform).anchoredPosition = new Vector2(40, -90 - 76 * i); s.stationWindow = this; s._Create(); storageUIs[i] = s; }
    }
    /// <summary>Shows one storage row per slot of the station.</summary>
    public void OnStationIdChange()
    {
        var s = stationId > 0 ? GameMain.localPlanet?.factory?.transport.stationPool.ElementAtOrDefault(stationId) : null;
        for (int i = 0; i < storageUIs.Length; i++) { storageUIs[i].index = i; storageUIs[i].gameObject.SetActive(s != null && i < s.storage.Length); }
        windowTrans.sizeDelta = new Vector2(600, 150 + 76 * (s?.storage.Length ?? 0));
    }
    public void OpenStation(int id) { stationId = id; _Open(); OnStationIdChange(); }
    public int VisibleRows => storageUIs.Count(u => u.gameObject.activeSelf);
}

public class UIGalaxySelect : ManualBehaviour
{
    public RectTransform startButtonRect;
    public Text startButtonText;
    public InputField seedInput;
    public static UIGalaxySelect Create(Transform parent)
    {
        var go = UIBuild.Node("Galaxy Select", parent, Vector2.zero, new Vector2(1920, 1080));
        var w = go.AddComponent<UIGalaxySelect>();
        UIBuild.Label("GALAXY MENU", go.transform, new Vector2(0, 480), new Vector2(400, 40));
        w.startButtonRect = (RectTransform)UIBuild.Node("start-button", go.transform, new Vector2(800, -480), new Vector2(200, 44), typeof(Button)).transform;
        w.startButtonText = UIBuild.Label("Start Game", w.startButtonRect, Vector2.zero, new Vector2(200, 44));
        w.seedInput = UIBuild.Node("seed-input", go.transform, new Vector2(-700, -400), new Vector2(160, 30), typeof(InputField)).GetComponent<InputField>();
        go.SetActive(false);
        return w;
    }
    protected override void _OnOpen() { seedInput.text = "12345678"; }
    protected override void _OnClose() { }
}

public class UIOptionWindow : ManualBehaviour
{
    /// <summary>Closing the options window applies the chosen options.</summary>
    protected override void _OnClose() { DSPGame.globalOption.Apply(); }
}

public class UIGame : MonoBehaviour
{
    public UIReplicatorWindow replicator; public UIStationWindow stationWindow; public UIOptionWindow optionWindow;
    bool created;
    /// <summary>The game's UI is created and initialized when the first game starts.</summary>
    public void CreateOnce() { if (created) return; created = true; stationWindow._Create(); replicator._Init(); }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public UIGalaxySelect galaxySelect;
}
