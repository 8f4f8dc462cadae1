/*
 * Adds a text search box to the replicator window through Harmony patches on the window's init,
 * update and recipe mouse-down methods. The init postfix attaches one RecipeSearchView per window.
 * The update prefix skips the window's own update while the box has focus. The update postfix
 * calls Refresh, which dims recipe cells that fail the query and adds match counts to tab titles.
 * The mouse-down prefix turns Alt+left-click into opening the explorer and middle-click into
 * pinning. Matching normalizes text and needs every query word to appear somewhere in the names
 * and translations.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
namespace SolvaRio
{
    internal static class RecipeSearch
    {
        /// <summary>
        /// Keyed by window instance, so an entry does not keep its window alive and each window
        /// gets at most one view.
        /// </summary>
        static readonly ConditionalWeakTable<UIReplicatorWindow, RecipeSearchView> Views = new();
        internal static void Install(Harmony h)
        {
            // Priority.Last runs this postfix after other postfixes on _OnInit, so the window's
            // fields are already set up.
            h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnInit"), postfix: new HarmonyMethod(typeof(RecipeSearch), "Init") { priority = Priority.Last });
            h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnUpdate"), prefix: new HarmonyMethod(typeof(RecipeSearch), "Typing"), postfix: new HarmonyMethod(typeof(RecipeSearch), "Tick") { priority = Priority.Last });
            h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "OnRecipeMouseDown"), prefix: new HarmonyMethod(typeof(RecipeSearch), "Pin") { priority = 800 });
        }
        /// <summary>
        /// The TryGetValue guard stops a repeated _OnInit from adding a second view component.
        /// </summary>
        static void Init(UIReplicatorWindow __instance)
        {
            if (Views.TryGetValue(__instance, out _)) return;
            var view = __instance.gameObject.AddComponent<RecipeSearchView>(); Views.Add(__instance, view); view.Initialize(__instance);
        }
        /// <summary>
        /// Returning false skips _OnUpdate while the box is focused, so typed keys do not reach the
        /// window's own handling, and VFInput.inputing marks the game as in text entry.
        /// </summary>
        static bool Typing(UIReplicatorWindow __instance) { if (Views.TryGetValue(__instance, out var view) && view.Focused) { VFInput.inputing = true; return false; } return true; }
        static void Tick(UIReplicatorWindow __instance, RecipeProto[] ___recipeProtoArray) { if (Views.TryGetValue(__instance, out var view)) view.Refresh(___recipeProtoArray); }
        /// <summary>
        /// Returns false when it consumes the click, which skips the original OnRecipeMouseDown;
        /// the underscored parameters are Harmony injections of the argument and private fields.
        /// </summary>
        static bool Pin(BaseEventData __0, int ___mouseRecipeIndex, RecipeProto[] ___recipeProtoArray)
        {
            if (!(__0 is PointerEventData e)) return true;
            if (e.button == PointerEventData.InputButton.Left && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && ___recipeProtoArray != null && ___mouseRecipeIndex >= 0 && ___mouseRecipeIndex < ___recipeProtoArray.Length)
            {
                var r = ___recipeProtoArray[___mouseRecipeIndex];
                // A recipe with no results falls through, and since the button is left, the next
                // check returns true and the normal click runs.
                if (r?.Results != null && r.Results.Length > 0) { RecipeExplorer.Open(r.Results[0]); e.Use(); return false; }
            }
            if (e.button != PointerEventData.InputButton.Middle) return true;
            // A middle click is consumed even on an empty or out-of-range slot; it only pins when
            // a recipe is there.
            if (___recipeProtoArray != null && ___mouseRecipeIndex >= 0 && ___mouseRecipeIndex < ___recipeProtoArray.Length && ___recipeProtoArray[___mouseRecipeIndex] != null) RecipePins.Pin(___recipeProtoArray[___mouseRecipeIndex].ID);
            e.Use();
            return false;
        }
        /// <summary>
        /// Unknown ids never match; with an empty query any existing item matches.
        /// </summary>
        internal static bool MatchesItem(int id, string query)
        {
            var item = LDB.items.Select(id);
            if (item == null) return false;
            if (string.IsNullOrWhiteSpace(query)) return true;
            var names = Normalize(Aliases(item.name) + Aliases(item.Name));
            // Words can come in any order: "ingot iron" splits into "ingot" and "iron", and each
            // must be a substring of the combined names.
            return Normalize(query).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).All(t => names.IndexOf(t, StringComparison.Ordinal) >= 0);
        }
        /// <summary>
        /// FormKC folds compatibility forms such as full-width letters, FormD splits accented
        /// letters so the marks can be dropped, then the result is recomposed and lowercased, e.g.
        /// "Hélice" becomes "helice".
        /// </summary>
        internal static string Normalize(string value)
        {
            return string.IsNullOrEmpty(value)
                ? ""
                : new string(value.Normalize(System.Text.NormalizationForm.FormKC).Normalize(System.Text.NormalizationForm.FormD).Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray()).Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
        }
        /// <summary>
        /// Spaces keep the joined names apart; a null value adds nothing to the concatenation and
        /// is passed to Translate as "".
        /// </summary>
        static string Aliases(string value) => " " + value + " " + SyteTo.L10n.Chinese(value) + " " + SyteTo.L10n.Spanish(value) + " " + Localization.Translate(value ?? "");
        /// <summary>
        /// Searches the recipe's names and the names of all its result items, so a product name
        /// finds the recipes that make it.
        /// </summary>
        internal static bool Matches(RecipeProto r, string query)
        {
            if (r == null) return false;
            if (string.IsNullOrWhiteSpace(query)) return true;
            var terms = Normalize(query).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var names = Aliases(r.name) + Aliases(r.Name);
            if (r.Results != null)
                foreach (int result in r.Results) { var item = LDB.items.Select(result); if (item != null) names += Aliases(item.name) + Aliases(item.Name); }
            // Normalized once, after all names are joined.
            names = Normalize(names);
            return terms.All(t => names.IndexOf(t, StringComparison.Ordinal) >= 0);
        }
    }
    public sealed class RecipeSearchView : MonoBehaviour
    {
        UIReplicatorWindow window;
        UnityEngine.UI.InputField input;
        UnityEngine.UI.Text summary;
        RectTransform dimRoot;
        readonly System.Collections.Generic.List<UnityEngine.UI.Image> shades = new System.Collections.Generic.List<UnityEngine.UI.Image>();
        /// <summary>
        /// Text as it was before any badge, written back at each refresh so badges never stack.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<UnityEngine.UI.Text, string> titles = new System.Collections.Generic.Dictionary<UnityEngine.UI.Text, string>();
		/// <summary>
		/// Each label's supportRichText value before Rich changed it, restored when the query is
		/// cleared.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<UnityEngine.UI.Text, bool> rich = new System.Collections.Generic.Dictionary<UnityEngine.UI.Text, bool>();
        bool dirty = true;
        /// <summary>
        /// Unscaled time after which Refresh may rebuild; dirty forces an earlier rebuild.
        /// </summary>
        float next;
		bool positioned;
		IMECompositionMode priorIme;
		bool ownsIme;
        /// <summary>
        /// Badge("Items", 3) gives "Items &lt;color=#FFB66B&gt;(3)&lt;/color&gt;"; a count of 0
        /// leaves the title unchanged.
        /// </summary>
        internal static string Badge(string title, int count) { return title + (count > 0 ? " <color=#FFB66B>(" + count + ")</color>" : ""); }
        /// <summary>
        /// Only the first call records the flag, so the saved value is the one from before any
        /// change.
        /// </summary>
        void Rich(UnityEngine.UI.Text text) { if (!rich.ContainsKey(text)) rich[text] = text.supportRichText; text.supportRichText = true; }
        internal bool Focused => input != null && input.isFocused;
		void Update()
		{
			bool focused = Focused;
			// The prior IME mode is saved once when focus starts, then composition is forced on
			// while typing.
			if (focused && !ownsIme) { priorIme = Input.imeCompositionMode; Input.imeCompositionMode = IMECompositionMode.On; ownsIme = true; }
			else if (!focused) RestoreIme();
			// Font is applied again every frame while the Chinese setting is active.
			if (input != null && SyteTo.L10n.IsChinese)
			{
				var font = SyteTo.L10n.InputFont();
				if (font != null)
				{
					input.textComponent.font = font;
					var placeholder = input.placeholder as UnityEngine.UI.Text;
					if (placeholder != null) placeholder.font = font;
				}
			}
		}
		/// <summary>
		/// Does nothing unless this view changed the IME mode, so another component's setting is
		/// not overwritten.
		/// </summary>
		void RestoreIme() { if (!ownsIme) return; Input.imeCompositionMode = priorIme; ownsIme = false; }
		void OnDisable() { RestoreIme(); }
        /// <summary>
        /// Anchors and pivot at the top-left, so pos is an offset from the parent's top-left
        /// corner, with y negative downward.
        /// </summary>
        static RectTransform Rect(GameObject go, Transform parent, Vector2 pos, Vector2 size)
        {
            go.layer = parent.gameObject.layer;
            var r = go.GetComponent<RectTransform>(); r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = pos; r.sizeDelta = size; return r;
        }
        /// <summary>
        /// raycastTarget is off so labels never catch clicks meant for the controls under them.
        /// </summary>
        static UnityEngine.UI.Text Label(Transform parent, Font font, string value, Vector2 pos, Vector2 size, int fontsize = 13)
        { var go = new GameObject("text", typeof(RectTransform), typeof(UnityEngine.UI.Text)); Rect(go, parent, pos, size); var t = go.GetComponent<UnityEngine.UI.Text>(); t.font = font; t.fontSize = fontsize; t.text = SyteTo.L10n.Text(value); t.color = Color.white; t.alignment = TextAnchor.MiddleLeft; t.raycastTarget = false; return t; }
        /// <summary>
        /// Needs instantItemSwitch and some text with a font; an early return leaves input null,
        /// which makes Focused false and Refresh a no-op.
        /// </summary>
        internal void Initialize(UIReplicatorWindow w)
        {
            window = w;
            var oldSwitch = AccessTools.Field(typeof(UIReplicatorWindow), "instantItemSwitch").GetValue(w) as Component; if (oldSwitch == null) return;
            var switchRect = oldSwitch.GetComponent<RectTransform>(); var parent = switchRect.parent;
            var fallback = w.GetComponentsInChildren<UnityEngine.UI.Text>(true).FirstOrDefault(t => t.font != null);
            if (fallback == null) return;
            var root = new GameObject("utilities-recipe-search", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.InputField));
            var box = Rect(root, parent, switchRect.anchoredPosition + new Vector2(-210f, 6f), new Vector2(225f, 27f)); box.anchorMin = switchRect.anchorMin; box.anchorMax = switchRect.anchorMax; box.pivot = switchRect.pivot;
            root.GetComponent<UnityEngine.UI.Image>().color = new Color(.025f, .09f, .12f, .98f);
            input = root.GetComponent<UnityEngine.UI.InputField>();
            input.textComponent = Label(box, fallback.font, "", new Vector2(27f, -2f), new Vector2(169f, 23f));
            var placeholder = Label(box, fallback.font, "Search recipes", new Vector2(27f, -2f), new Vector2(169f, 23f));
            placeholder.color = new Color(.55f, .7f, .73f); input.placeholder = placeholder;
            // Setting next to 0 and dirty makes the next Refresh rebuild right away.
            input.characterLimit = 96; input.onValueChanged.AddListener(s => { dirty = true; next = 0; });
            var iconTexture = new Texture2D(20, 20, TextureFormat.ARGB32, false);
            var pixels = new Color[400];
            // Draws a ring of radius 4.5 to 6.2 around (8, 11) plus a handle where x is at least
            // 12, y at most 7 and x + y is within 1 of 19.
            for (int y = 0; y < 20; y++) for (int x = 0; x < 20; x++) {
                float d = Mathf.Sqrt((x - 8) * (x - 8) + (y - 11) * (y - 11));
                bool ring = d > 4.5f && d < 6.2f, handle = x >= 12 && y <= 7 && Math.Abs(x - 12 + (y - 7)) <= 1;
                pixels[y * 20 + x] = ring || handle ? new Color(.65f, .85f, .9f) : Color.clear;
            }
            iconTexture.SetPixels(pixels); iconTexture.Apply();
            var icon = new GameObject("magnifier", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            Rect(icon, box, new Vector2(3, -3), new Vector2(20, 20)); icon.GetComponent<UnityEngine.UI.Image>().sprite = Sprite.Create(iconTexture, new Rect(0, 0, 20, 20), new Vector2(.5f, .5f)); icon.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
            var clear = new GameObject("clear-search", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            Rect(clear, box, new Vector2(199f, -2f), new Vector2(24f, 23f)); clear.GetComponent<UnityEngine.UI.Image>().color = new Color(.12f, .26f, .3f);
            Label(clear.transform, fallback.font, "×", new Vector2(6f, 0), new Vector2(20f, 23f));
            // Clearing empties the text, which fires onValueChanged, and drops focus; the summary
            // sits under the box.
            clear.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { input.text = ""; input.DeactivateInputField(true); }); summary = Label(parent, fallback.font, "", switchRect.anchoredPosition + new Vector2(-210f, -25f), new Vector2(155f, 24f), 11); var summaryRect = summary.rectTransform; summaryRect.anchorMin = switchRect.anchorMin; summaryRect.anchorMax = switchRect.anchorMax; summaryRect.pivot = switchRect.pivot;
            // Shades go under this zero-size root, which is a sibling of recipeBg and is realigned
            // to its top-left in Refresh.
            var dimGo = new GameObject("utilities-search-dimming", typeof(RectTransform)); dimRoot = Rect(dimGo, w.recipeBg.transform.parent, Vector2.zero, Vector2.zero);
            summary.gameObject.SetActive(false);
        }
        /// <summary>
        /// Runs from Refresh until it succeeds once; it moves the search box next to the "JOSE
        /// mover" child if found, otherwise next to instantItemSwitch.
        /// </summary>
        void Position()
        {
            if (positioned) return;
            var title = window.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "JOSE mover");
            var reference = input.GetComponent<RectTransform>();
            var oldSwitch = (title ?? AccessTools.Field(typeof(UIReplicatorWindow), "instantItemSwitch").GetValue(window) as Component)?.GetComponent<RectTransform>(); if (oldSwitch == null) return;
            var container = oldSwitch.parent as RectTransform; if (container == null) return;
            // The reference's top-right corner is mapped into container space, then turned into an
            // offset from the container's top-left to match the (0,1) anchors set below.
            var containerCorner = container.InverseTransformPoint(oldSwitch.TransformPoint(new Vector3(oldSwitch.rect.xMax, oldSwitch.rect.yMax)));
            var local = new Vector2(containerCorner.x - container.rect.xMin, containerCorner.y - container.rect.yMax);
            reference.SetParent(container, false); reference.anchorMin = reference.anchorMax = new Vector2(0, 1); reference.pivot = new Vector2(1, 1);
            // The box's top-right is put 16 right of that corner, and also 32 lower when there is
            // no title.
            reference.anchoredPosition = local + (title == null ? new Vector2(16f, -32f) : new Vector2(16f, 0f));
            if (title != null)
            {
                title.anchorMin = title.anchorMax = new Vector2(0, 1); title.pivot = new Vector2(1, 1);
                title.anchoredPosition = local + new Vector2(-99f, 38f);
            }
            // If either lookup failed, positioned stays false and Position is tried again on the
            // next Refresh.
            positioned = true;
        }
        internal void Refresh(RecipeProto[] recipes)
        {
            if (input == null || recipes == null) return;
            Position();
            var frame = window.recipeBg.rectTransform;
            var dimParent = dimRoot.parent as RectTransform;
            // Alignment runs on every call, ahead of the throttle, so shades follow recipeBg if it
            // moves.
            var dimTopLeft = dimParent.InverseTransformPoint(frame.TransformPoint(new Vector3(frame.rect.xMin, frame.rect.yMax)));
            dimRoot.anchoredPosition = new Vector2(dimTopLeft.x - dimParent.rect.xMin, dimTopLeft.y - dimParent.rect.yMax);
            // Otherwise the rebuild below runs at most once per 0.15 s.
            if (Time.unscaledTime < next && !dirty) return;
            next = Time.unscaledTime + .15f; dirty = false;
            // Cells are 46 units apart; a width of 644 gives 14 columns, and any result outside 10
            // to 30 falls back to 14.
            int columns = Math.Max(1, Mathf.RoundToInt(window.recipeBg.rectTransform.rect.width / 46f)); if (columns < 10 || columns > 30) columns = 14;
            int rows = Mathf.Clamp(Mathf.RoundToInt(window.recipeBg.rectTransform.rect.height / 46f), 1, 9);
            // Shades are only added, never removed; with 14 columns shade 15 goes at (46, -46),
            // second row, second column.
            while (shades.Count < recipes.Length) { int i = shades.Count; var go = new GameObject("dim-" + i, typeof(RectTransform), typeof(UnityEngine.UI.Image)); Rect(go, dimRoot, new Vector2((i % columns) * 46, (-i / columns) * 46), new Vector2(46, 46)); var img = go.GetComponent<UnityEngine.UI.Image>(); img.color = new Color(.008f, .018f, .025f, .92f); img.raycastTarget = false; shades.Add(img); }
			// Moved last among its siblings so the shades draw over the recipe icons.
			dimRoot.SetAsLastSibling();
            string query = input.text;
            // A shade shows for each recipe that fails the query; empty slots and an empty query
            // show none.
            for (int i = 0; i < shades.Count; i++) shades[i].gameObject.SetActive(i < recipes.Length && recipes[i] != null && !RecipeSearch.Matches(recipes[i], query));
            foreach (var saved in titles) if (saved.Key != null) saved.Key.text = saved.Value;
            summary.gameObject.SetActive(!string.IsNullOrWhiteSpace(query));
            if (string.IsNullOrWhiteSpace(query))
            {
                summary.text = "";
                foreach (var enabled in rich) if (enabled.Key != null) enabled.Key.supportRichText = enabled.Value;
            }
            else
            {
                // GridIndex is read as tab*1000 + row*100 + column, so 1203 is tab 1, row 2,
                // column 3; only cells inside the current rows and columns count, and locked
                // recipes count only without history or in instant-item mode.
                var visible = LDB.recipes.dataArray.Where(r => r != null && r.GridIndex >= 1101 && (r.GridIndex % 1000) / 100 >= 1 && (r.GridIndex % 1000) / 100 <= rows && r.GridIndex % 100 > 0 && r.GridIndex % 100 <= columns && (GameMain.history == null || GameMain.history.RecipeUnlocked(r.ID) || window.isInstantItem) && RecipeSearch.Matches(r, query));
                // Match counts keyed by tab number, the same numbers as tabIndex and the type
                // button indices.
                var counts = visible.GroupBy(r => r.GridIndex / 1000).ToDictionary(g => g.Key, g => g.Count());
                int matches = counts.Values.Sum();
                summary.text = SyteTo.L10n.Text("Matches") + ": " + matches;
                // Tab buttons from CommonAPI are found by type name and read by reflection.
                foreach (var tab in window.GetComponentsInChildren<Component>(true))
                {
                    if (tab == null || tab.GetType().FullName != "CommonAPI.Systems.UITabButton") continue;
                    var type = tab.GetType(); int index = (int)AccessTools.Field(type, "tabIndex").GetValue(tab); var localizer = AccessTools.Field(type, "localizer").GetValue(tab) as Component; var text = localizer?.GetComponent<UnityEngine.UI.Text>() ?? tab.GetComponentInChildren<UnityEngine.UI.Text>(true); if (text == null) continue;
                    string original = (string)AccessTools.Field(type, "tabName").GetValue(tab);
                    if (!titles.ContainsKey(text)) titles[text] = Localization.Translate(original);
                    Rich(text);
                    text.text = Badge(SyteTo.L10n.Text(Localization.Translate(original)), counts.ContainsKey(index) ? counts[index] : 0);
                }
                foreach (var button in new[] { new { Button = window.typeButton1, Index = 1 }, new { Button = window.typeButton2, Index = 2 } })
                {
                    var text = button.Button == null ? null : button.Button.GetComponentInChildren<UnityEngine.UI.Text>(true); if (text == null) continue;
                    // The button's text is captured on first sight, before any badge is added.
                    if (!titles.ContainsKey(text)) titles[text] = text.text;
                    Rich(text);
                    text.text = Badge(titles[text], counts.ContainsKey(button.Index) ? counts[button.Index] : 0);
                }
            }
        }
    }
}
