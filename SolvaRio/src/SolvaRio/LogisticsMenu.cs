/*
 * Adds a caption button to the galaxy-selection window through Harmony postfixes on that window's
 * open and close methods. Open reuses a button already under the window or builds a new one, and
 * Configure records the window, the button's own rect and caption, and a child named
 * "astral-difficulty" when one exists. While the window is active, LateUpdate calls Place every
 * frame, which resets the caption and moves the button under that child or, if it is absent,
 * beside the seed input. Closing the window asks the plugin to close its panel.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SyteTo;

namespace SolvaRio
{
    public sealed class LogisticsMenu : MonoBehaviour
    {
        UIGalaxySelect window;
        RectTransform anchor, rect;
        Text caption;
        internal static void Install(Harmony h)
        {
            // Priority.Last together with the after list orders this postfix behind other
            // postfixes on the same method, including those registered under the listed ids.
            h.Patch(AccessTools.Method(typeof(UIGalaxySelect), "_OnOpen"), postfix: new HarmonyMethod(typeof(LogisticsMenu), nameof(Open)) { priority = Priority.Last, after = new[] { "com.jose.modjose.genesistest", "org.LoShin.GenesisBook", "dsp.galactic-scale.2" } });
            h.Patch(AccessTools.Method(typeof(UIGalaxySelect), "_OnClose"), postfix: new HarmonyMethod(typeof(LogisticsMenu), nameof(Close)));
        }
        static void Open(UIGalaxySelect __instance)
        {
            // Searching with includeInactive true also finds a button made on an earlier open
            // while hidden, so reopening only reconfigures it instead of adding a second one.
            var instance = __instance.GetComponentsInChildren<LogisticsMenu>(true).FirstOrDefault();
            if (instance != null) { instance.Configure(__instance); return; }
            var go = new GameObject("utilities-logistics-new-game", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LogisticsMenu));
            // This starts under the start button's parent; Place may move it to another parent.
            go.transform.SetParent(__instance.startButtonRect.parent, false);
            go.GetComponent<Image>().color = new Color(.13f, .38f, .49f, .98f);
            var child = new GameObject("caption", typeof(RectTransform), typeof(Text)); child.transform.SetParent(go.transform, false);
            var text = child.GetComponent<Text>(); text.font = __instance.startButtonText.font; text.fontSize = 18; text.alignment = TextAnchor.MiddleCenter; text.color = Color.white; text.raycastTarget = false;
            // Zero offsets with full anchors stretch the caption over the whole button.
            text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one; text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
            // With no plugin instance, the click does nothing.
            go.GetComponent<Button>().onClick.AddListener(() => { UtilitiesPlugin.Instance?.OpenLogisticsMenu(); });
            go.GetComponent<LogisticsMenu>().Configure(__instance);
        }
        static void Close() { UtilitiesPlugin.Instance?.ClosePanel(); }
        void Configure(UIGalaxySelect owner)
        {
            window = owner; rect = GetComponent<RectTransform>(); caption = GetComponentInChildren<Text>();
            // This stays null when no child has that name, and Place then uses the seed-input
            // layout.
            anchor = owner.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "astral-difficulty");
            Place();
        }
        /// <summary>
        /// Running Place each frame reapplies the caption text and copies the anchor's current
        /// layout while the window is shown.
        /// </summary>
        void LateUpdate() { if (window != null && window.active) Place(); }
        void Place()
        {
            // rect is set only by Configure, so Place does nothing before the first Configure.
            if (rect == null || window == null) return;
            caption.text = L10n.Text("Essentials · Logistics");
            L10n.ConfigureMenuText(caption, window.startButtonText.font, 18);
            if (anchor != null)
            {
                // Directly below the difficulty control.
                if (rect.parent != anchor.parent) rect.SetParent(anchor.parent, false);
                rect.anchorMin = anchor.anchorMin; rect.anchorMax = anchor.anchorMax; rect.pivot = anchor.pivot;
                rect.sizeDelta = anchor.sizeDelta; rect.localScale = anchor.localScale; rect.localRotation = anchor.localRotation;
                // With the same anchors, pivot and size as the anchor, this leaves an 8-unit gap;
                // for example, an anchor 40 high puts the button 48 units lower.
                rect.anchoredPosition = anchor.anchoredPosition + new Vector2(0f, -anchor.rect.height - 8f);
                return;
            }
            // The as cast gives null when the seed input has no RectTransform, and the button is
            // then left where it is.
            var seed = window.seedInput.transform as RectTransform; if (seed == null) return;
            rect.SetParent(seed.parent, false); rect.anchorMin = rect.anchorMax = seed.anchorMin; rect.pivot = new Vector2(0f, 0.5f); rect.sizeDelta = new Vector2(280f, 44f);
            // The pivot is at the left-middle, so the button's left edge sits 24 units right of
            // the seed field and is centred on it vertically.
            rect.position = seed.TransformPoint(new Vector3(seed.rect.xMax + 24f, seed.rect.center.y, 0f));
        }
    }
}
