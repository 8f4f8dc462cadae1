/*
 * Tests the additions to the replicator window. Typing in its search box dims non-matching recipe
 * cells, counts matches and badges tab names. Middle click pins a recipe window whose position and
 * size are kept as screen fractions in PinnedRecipes, and Alt + left click opens a production and
 * uses view. A mover button swaps two recipes' grid cells and writes the order to VanillaOrder.
 * Helpers find controls by name and map a recipe id to its cell on the 14 × 9 grid, and the pin
 * decoder and layout rules are also checked directly.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class RecipeTests
{
    static UIReplicatorWindow Window => UIRoot.instance.uiGame.replicator;
    /// <summary>
    /// Scans all 126 cells and throws when the recipe is not on the current tab.
    /// </summary>
    static int Cell(int recipe) => Enumerable.Range(0, 14 * 9).First(i => Window.RecipeAt(i)?.ID == recipe);
    static T Find<T>(string name) where T : Component => Window.GetComponentsInChildren<T>(true).First(c => c.name == name);
    /// <summary>
    /// Dim overlays are named "dim-" plus the cell index, and only active ones count as shaded.
    /// </summary>
    static int Shaded => Window.GetComponentsInChildren<Image>(true).Count(i => i.name.StartsWith("dim-") && i.gameObject.activeSelf);
    static string Tab(UIButton b) => b.GetComponentInChildren<Text>(true).text;

    /// <summary>
    /// Type button 1 is selected before opening, so the cells show that tab.
    /// </summary>
    static void Open() { Start.NewGame(); Window.OnTypeButtonClick(1); Window._Open(); Host.Frame(); }

    [Fact]
    public void J8_TypingDimsOtherRecipesCountsMatchesAndBadgesTheTabs()
    {
        Open();
        var input = Find<InputField>("utilities-recipe-search");
        // Two frames after typing "iron", 4 cells are shaded and recipe 1's cell is not, one match
        // is counted, tab 1 shows an orange (1) badge and tab 2 shows none.
        input.ActivateInputField(); input.text = "iron"; Host.Frames(2);
        int updates = Window.updates;
        Assert.Equal(4, Shaded);
        Assert.False(Window.GetComponentsInChildren<Image>(true).First(i => i.name == "dim-" + Cell(1)).gameObject.activeSelf);
        Assert.Contains(Window.GetComponentsInChildren<Text>(true), t => t.text == "Matches: 1");
        Assert.Equal("Components <color=#FFB66B>(1)</color>", Tab(Window.typeButton1));
        Assert.Equal("Buildings", Tab(Window.typeButton2));
        Host.Frames(2);
        // More frames with unchanged text leave the update count as it was, and the game's input
        // flag stays set while the field has focus.
        Assert.Equal(updates, Window.updates); Assert.True(VFInput.inputing);
        // Clearing removes all shading and the badge and triggers a fresh update.
        Find<Button>("clear-search").Press(); Host.Frames(2);
        Assert.Equal(0, Shaded); Assert.Equal("Components", Tab(Window.typeButton1));
        Assert.True(Window.updates > updates);
        Window._Close();
    }

    [Fact]
    public void SearchMatchesAccentsAndTranslatedNames()
    {
        Start.Boot();
        // Normalize lowercases, folds full-width letters and strips accents, so "Ｃafé" becomes
        // "cafe".
        Assert.Equal("cafe", SolvaRio.RecipeSearch.Normalize("Ｃafé"));
        // Matching ignores accents and case and also checks translated names; recipe 2 does not
        // match "iron".
        Assert.True(SolvaRio.RecipeSearch.Matches(LDB.recipes.Select(1), "ÍRON ingot"));
        Assert.True(SolvaRio.RecipeSearch.Matches(LDB.recipes.Select(1), "铁块"));
        Assert.True(SolvaRio.RecipeSearch.Matches(LDB.recipes.Select(6), "warper"));
        Assert.False(SolvaRio.RecipeSearch.Matches(LDB.recipes.Select(2), "iron"));
    }

    /// <summary>
    /// Reads the PinnedRecipes line from the config file on every access.
    /// </summary>
    static string Pins => File.ReadAllLines(Start.ConfigFile).First(l => l.StartsWith("PinnedRecipes"));

    [Fact]
    public void J9_MiddleClickPinsARecipeThatIsSavedResizedAndClosed()
    {
        Open();
        Window.ClickRecipe(Cell(1), PointerEventData.InputButton.Middle); Host.Frame();
        Assert.True(Host.Shows("Pinned recipe"));
        foreach (var text in new[] { "Iron Ingot", "1 s", "Made in: Smelting Facility", "1 × Iron Ore", "1 × Iron Ingot" }) Assert.True(Host.Shows(text), text);
        // Each entry starts with the recipe id, followed by comma-separated fractions.
        Assert.StartsWith("PinnedRecipes = 1,", Pins);
        var rect = Host.Drawn.First(c => c.Text == "Pinned recipe").Rect;
        // Resizing grabs 10 px inside the bottom-right corner; MoveMouse takes y from the bottom
        // (1080 − y), while GUI events take it from the top.
        var corner = new Vector2(rect.x + rect.width - 10, rect.y + rect.height - 10);
        Host.MoveMouse(corner.x, 1080 - corner.y); Host.MouseEvent(EventType.MouseDown, corner); Host.Frame();
        Host.MoveMouse(corner.x + 100, 1080 - corner.y - 50); Host.MouseEvent(EventType.MouseDrag, corner + new Vector2(100, 50)); Host.Frame();
        Host.MouseEvent(EventType.MouseUp, corner + new Vector2(100, 50)); Host.Frame();
        Assert.Equal(rect.width + 100, Host.Drawn.First(c => c.Text == "Pinned recipe").Rect.width);
        // The new width is stored as (width + 100) / 1920 in round-trip format with the invariant
        // culture.
        Assert.Contains("," + ((rect.width + 100) / 1920f).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ",", Pins);
        var title = new Vector2(rect.x + 20, rect.y + 10);
        // Moving from the title needs the mouse button held; the window moves by exactly the 200 ×
        // 200 drag, and the x fraction becomes the field after the id.
        Host.Hold(KeyCode.Mouse0); Host.MouseEvent(EventType.MouseDown, title); Host.Frame();
        Host.MouseEvent(EventType.MouseDrag, title + new Vector2(200, 200)); Host.Frame();
        Host.Release(KeyCode.Mouse0); Host.MouseEvent(EventType.MouseUp, title + new Vector2(200, 200)); Host.Frame();
        Assert.Equal(rect.position + new Vector2(200, 200), Host.Drawn.First(c => c.Text == "Pinned recipe").Rect.position);
        Assert.StartsWith("PinnedRecipes = 1," + ((rect.x + 200) / 1920f).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ",", Pins);

        // Replacing the component reloads the pin from config, and after the fraction round trip
        // its size and position agree to within 0.1 px.
        var host = Start.Plugin.gameObject; Object.Destroy(host.GetComponent<SolvaRio.RecipePins>()); host.AddComponent<SolvaRio.RecipePins>(); Host.Frame();
        Assert.InRange(Host.Drawn.First(c => c.Text == "Pinned recipe").Rect.width, rect.width + 99.9f, rect.width + 100.1f);
        Assert.InRange(Host.Drawn.First(c => c.Text == "Pinned recipe").Rect.x, rect.x + 199.9f, rect.x + 200.1f);
        // The × button closes the pin and empties the config entry.
        Host.Click("×"); Host.Frame(); Host.Frame();
        Assert.False(Host.Shows("Pinned recipe")); Assert.Equal("PinnedRecipes = ", Pins);
        Window._Close();
    }

    [Fact]
    public void AltLeftClickOpensProductionAndUsesWhosePinPinsThatRecipe()
    {
        Open();
        Host.Hold(KeyCode.LeftAlt); Host.Frame();
        // With Alt held the click opens the production and uses view and selects no recipe.
        Window.ClickRecipe(Cell(1), PointerEventData.InputButton.Left);
        Host.Release(KeyCode.LeftAlt); Host.Frame();
        Assert.Null(Window.selectedRecipe);
        Assert.True(Host.Shows("Production and uses"));
        Assert.True(Host.Shows("Production (1)")); Assert.True(Host.Shows("Uses (6)"));
        Host.Click("Uses (6)"); Host.Frame(); Host.Frame();
        Assert.True(Host.Shows("Gear"));
        Host.Click("Pin"); Host.Frame(); Host.Frame();
        // Recipe 5 must appear at the start of the value or after a ";", the separator between
        // entries.
        Assert.Matches("(= |;)5,", Pins);
        // Escape closes only the view; the pin stays until its × is clicked.
        Host.Press(KeyCode.Escape); Host.Frame(); Host.Frame();
        Assert.False(Host.Shows("Production and uses"));
        Host.Click("×"); Host.Frame(); Host.Frame();
        Assert.DoesNotMatch("(= |;)5,", Pins);
        Window._Close();
    }

    [Fact]
    public void PinEntriesDecodeWithClampingAndRejectMalformedOnes()
    {
        // Fields are id, x, y, width and height as screen fractions: 0.5 × 1920 = 960, 0.25 × 1080
        // = 270, 0.2 × 1920 = 384 and 0.3 × 1080 = 324.
        Assert.True(SolvaRio.RecipePins.Decode("5,0.5,0.25,0.2,0.3", 1920, 1080, out int id, out var r));
        Assert.Equal(5, id); Assert.Equal(new Rect(960, 270, 384, 324), r);
        // Position is clamped to the screen (x 2 → 1920, y −1 → 0), and a missing size gives 400 ×
        // 270.
        Assert.True(SolvaRio.RecipePins.Decode("6,2,-1", 1920, 1080, out _, out r));
        Assert.Equal(new Rect(1920, 0, 400, 270), r);
        // Id 0, fewer than three fields and a zero width are each rejected.
        Assert.False(SolvaRio.RecipePins.Decode("0,0.5,0.5", 1920, 1080, out _, out _));
        Assert.False(SolvaRio.RecipePins.Decode("5,0.5", 1920, 1080, out _, out _));
        Assert.False(SolvaRio.RecipePins.Decode("5,0.5,0.5,0,1", 1920, 1080, out _, out _));
    }

    static Button Mover => Find<Button>("JOSE mover");
    static string MoverText => Mover.GetComponentInChildren<Text>(true).text;

    [Fact]
    public void J10_MoveItemsSwapsAClickedRecipeIntoAnotherCellAndSavesIt()
    {
        Open();
        // The mover waits for a source click and then a destination click; a right click goes back
        // to waiting for a source.
        Mover.Press();
        Assert.Equal("Move: select source", MoverText);
        Window.ClickRecipe(Cell(2), PointerEventData.InputButton.Left);
        Assert.Equal("Move: select destination", MoverText);
        Window.ClickRecipe(Cell(1), PointerEventData.InputButton.Left);
        // Putting recipe 2 into recipe 1's cell swaps their grid indexes 1101 and 1102, moves item
        // 1102 to 1101 and records both rules in VanillaOrder.
        Assert.Equal(1101, LDB.recipes.Select(2).GridIndex); Assert.Equal(1102, LDB.recipes.Select(1).GridIndex);
        Assert.Equal(1101, LDB.items.Select(1102).GridIndex);
        Assert.Equal(2, Window.RecipeAt(0).ID);
        Assert.Contains("VanillaOrder = 1=1102;2=1101", File.ReadAllText(Start.ConfigFile));
        // A source click followed by a right click cancels the move, and while the mover is active
        // the OK button starts no crafting.
        Window.ClickRecipe(Cell(5), PointerEventData.InputButton.Left); Window.ClickRecipe(0, PointerEventData.InputButton.Right);
        Assert.Equal("Move: select source", MoverText);
        int crafting = Window.Crafting.Count; Window.OnOkButtonClick(0, true);
        Assert.Equal(crafting, Window.Crafting.Count);
        // Swapping back restores the default layout, so VanillaOrder is written empty.
        Window.ClickRecipe(Cell(1), PointerEventData.InputButton.Left); Window.ClickRecipe(Cell(2), PointerEventData.InputButton.Left);
        Assert.Contains("VanillaOrder = \n", File.ReadAllText(Start.ConfigFile).Replace("\r", ""));
        Mover.Press();
        Assert.Equal("Move items", MoverText);
        Window._Close();
    }

    [Fact]
    public void LayoutRulesParseValidateAndSwap()
    {
        var map = new System.Collections.Generic.Dictionary<int, int>();
        // Parse keeps the last rule for a key (3 → 1206) and drops the non-numeric key and the
        // 4=99 rule, leaving one entry.
        SolvaRio.MoveItems.Parse("3=1205;x=1;4=99;3=1206", map);
        Assert.Equal(1206, map[3]); Assert.Single(map);
        var tabs = new System.Collections.Generic.HashSet<int> { 1, 2 };
        // 2305 is accepted, while 3305 fails with leading digit 3 not among the tabs and 1115
        // fails with last two digits 15 beyond 14 columns.
        Assert.True(SolvaRio.MoveItems.Valid(2305, 14, 9, tabs)); Assert.False(SolvaRio.MoveItems.Valid(3305, 14, 9, tabs)); Assert.False(SolvaRio.MoveItems.Valid(1115, 14, 9, tabs));
        var a = new RecipeProto { ID = 90, GridIndex = 1105, Explicit = true }; var b = new RecipeProto { ID = 91, GridIndex = 1106, Explicit = true }; var c = new RecipeProto { ID = 92, GridIndex = 1106, Explicit = true };
        // Moving into an occupied cell swaps the two recipes; it fails when two recipes already
        // share the target cell.
        Assert.True(SolvaRio.MoveItems.Move(new[] { a, b }, 90, 1106, 14, 9, tabs));
        Assert.Equal(1106, a.GridIndex); Assert.Equal(1105, b.GridIndex);
        Assert.False(SolvaRio.MoveItems.Move(new[] { a, b, c }, 91, 1106, 14, 9, tabs));
        // OwnsLayout is false for this plugin id.
        Assert.False(SolvaRio.MoveItems.OwnsLayout(new[] { "com.jose.modjose.genesistest" }));
    }
}
