/*
 * Translates the mod's English UI strings and string IDs into the player's language, with most of
 * the logic for Simplified Chinese. Text picks a path from the game's current LCID. Chinese
 * memoizes results of Convert, which tries the phrase tables, then rewrites known sentence shapes
 * with regexes and recurses on their variable parts, and finally falls back to the game's own
 * zh-CN string table through NativeText. Separate helpers swap in a font that can draw Chinese
 * glyphs, for uGUI menu texts and for IMGUI drawing bracketed by BeginGUI and EndGUI. Font lookups
 * run once and their results stay in static fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace SyteTo
{
    internal static partial class L10n
    {
        // Menu-only Nebula keys. Never add in-game identifiers or popup keys here.
        // A missing key automatically uses Nebula's current English.
        internal static readonly Dictionary<string, string> Phrases = new Dictionary<string, string>(StringComparer.Ordinal);

        // ── ID → English ──
        internal static readonly Dictionary<string, string> EnglishKeys = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["jps:menu:subtitle"] = "MELLATIA'S PENATES",
            ["jps:menu:title"] = "GALAXY MENU"
        };

        static void LocalizeGalaxyMenu(UIGalaxySelect __instance)
        {
            // Passing true also visits inactive children, so hidden panels are translated before
            // they are shown.
            foreach (var text in __instance.GetComponentsInChildren<Text>(true)) {
                string value = text.text;
                // A text is replaced only when its whole content is exactly a key in one of the
                // three tables, so free text and partial matches on the menu are left alone.
                if (!string.IsNullOrEmpty(value) && (Phrases.ContainsKey(value) || EnglishKeys.ContainsKey(value) || Es.ContainsKey(value))) text.text = Text(value);
            }
        }

        static Font MenuFont(Font fallback)
        {
            // Outside a Chinese locale the caller's font is returned untouched.
            if (!IsChinese) return fallback;
            // A dynamic font that already has a CJK glyph is kept, so the menu's own look survives
            // when it can draw Chinese.
            if (fallback != null && fallback.dynamic && fallback.HasCharacter('中')) return fallback;
            if (!menuFontTried) {
                // The flag is set before the search, so a failed search is not repeated on later
                // calls and the fallback is returned from then on.
                menuFontTried = true;
                string[] installed = Font.GetOSInstalledFontNames() ?? new string[0];
                // Only installed names are passed on, and they keep this list's order, so the
                // first installed entry is preferred.
                string[] preferred = new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC", "Arial Unicode MS", "SimSun", "NSimSun", "Microsoft JhengHei", "WenQuanYi Zen Hei" }
                    .Where(n => installed.Any(i => string.Equals(i, n, StringComparison.OrdinalIgnoreCase))).ToArray();
                if (preferred.Length > 0) {
                    Font f = Font.CreateDynamicFontFromOSFont(preferred, 18);
                    if (f != null && f.HasCharacter('中')) menuChineseFont = f;
                }
                // If no OS font works, any font already loaded by the game that has both test
                // glyphs is reused.
                if (menuChineseFont == null) menuChineseFont = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.HasCharacter('中') && f.HasCharacter('文'));
            }
            return menuChineseFont ?? fallback;
        }

        internal static void ConfigureMenuText(Text text, Font native, int size)
        {
            if (text == null) return;
            text.font = MenuFont(native);
            text.fontSize = size;
            text.lineSpacing = 1f;
            text.fontStyle = FontStyle.Normal;
            text.resizeTextForBestFit = true;
            // Best fit shrinks text down to 12 at most. For size 20 the range is 12 to 20; for
            // size 10 the minimum is also 10, so such text never shrinks.
            text.resizeTextMinSize = Math.Min(12, size);
            text.resizeTextMaxSize = size;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Wrapping stays horizontal and vertical overflow is allowed, so long translations
            // spill downward instead of being cut off.
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        internal static bool IsChinese => ChineseLocale(Localization.CurrentLanguageLCID);
        /// <summary>
        /// The low 10 bits of an LCID hold the primary language, which is 0x04 for every Chinese
        /// variant. Both 0x804 and 0x404 give 0x004 here.
        /// </summary>
        internal static bool ChineseLocale(int lcid) => (lcid & 0x3ff) == 0x04;

        internal static Font InputFont()
        {
            // InputFont and BeginGUI share triedFont and chineseFont, so whichever runs first
            // fixes the size, 16 or 14, for both.
            if (!triedFont) {
                triedFont = true;
                chineseFont = Font.CreateDynamicFontFromOSFont(new[] {
                    "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Noto Sans SC", "Arial Unicode MS" }, 16);
            }
            return chineseFont;
        }

        internal static Font BeginGUI()
        {
            // The previous skin font is returned so the caller can restore it with EndGUI once its
            // IMGUI drawing is done.
            Font previous = GUI.skin.font;
            if (IsChinese) {
                if (!triedFont) {
                    triedFont = true;
                    chineseFont = Font.CreateDynamicFontFromOSFont(new[] {
                        "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Noto Sans SC", "Arial Unicode MS" }, 14);
                }
                if (chineseFont != null) GUI.skin.font = chineseFont;
            }
            return previous;
        }
        internal static void EndGUI(Font previous) { GUI.skin.font = previous; }
        internal static string English(string key)
        {
            if (key == null) return "";
            if (EnglishKeys.TryGetValue(key, out string phrase)) return phrase;
            // Keys not in EnglishKeys are looked up in the game's en-US table (0x409). An unknown
            // key comes back unchanged.
            return NativeText(key, 0x409, false);
        }

        static string NativeText(string key, int lcid, bool reverse)
        {
            var languages = Localization.Languages;
            // Both tables are read through GetValue(null), that is, from static members. If either
            // table or the language list is unavailable, the key is returned as is.
            var native = NativeStrings?.GetValue(null) as string[][];
            var names = NativeNames?.GetValue(null) as Dictionary<string, int>;
            if (languages == null || native == null || names == null) return key;
            // The row in the string table is the position of the language in
            // Localization.Languages, found by its LCID.
            int from = Array.FindIndex(languages, l => l != null && l.lcId == lcid);
            if (from < 0 || from >= native.Length || native[from] == null) return key;
            // First the key is treated as a string name and mapped to its entry index; a null cell
            // falls back to the key.
            if (names.TryGetValue(key, out int entry) && entry >= 0 && entry < native[from].Length) return native[from][entry] ?? key;
            // In reverse mode, English text is matched by position: if it sits at index 5 of the
            // en-US row, index 5 of the target row is returned.
            if (reverse) {
                int english = Array.FindIndex(languages, l => l != null && l.lcId == 0x409);
                if (english >= 0 && english < native.Length && native[english] != null) {
                    entry = Array.IndexOf(native[english], key);
                    if (entry >= 0 && entry < native[from].Length) return native[from][entry] ?? key;
                }
            }
            return key;
        }

        internal static string Text(string value) =>
            IsSpanish ? Spanish(value) : IsChinese ? Chinese(value) : EnglishLocale(Localization.CurrentLanguageLCID) ? English(value) : value;

        /// <summary>
        /// A null array gives null; otherwise each element is translated on its own.
        /// </summary>
        internal static string[] Text(string[] values) => values?.Select(Text).ToArray();

        /// <summary>
        /// Each pattern string is compiled once and kept in Patterns for reuse.
        /// </summary>
        static Match Match(string text, string pattern) => Patterns.GetOrAdd(pattern, p => new Regex(p, RegexOptions.CultureInvariant)).Match(text);

        internal static string Chinese(string value)
        {
            // Null, empty and whitespace-only values are returned unchanged and never cached.
            if (string.IsNullOrWhiteSpace(value)) return value;
            if (Cache.TryGetValue(value, out string cached)) return cached;
            string converted = Convert(value);
            // Only values that actually changed are cached, and the cache stops growing at 4096
            // entries. Recursive calls from Convert also go through here, so fragments are cached
            // too.
            if (converted != value && Cache.Count < 4096) Cache.TryAdd(value, converted);
            return converted;
        }

        static string Convert(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (Phrases.TryGetValue(value, out string direct)) return direct;
            string english = English(value);
            // Covers IDs such as "jps:menu:title", whose English text is the key held in Phrases.
            if (english != value && Phrases.TryGetValue(english, out direct)) return direct;
            // Each line is translated separately and rejoined, so one unknown line does not block
            // the others.
            if (value.Contains("\n")) return string.Join("\n", value.Split('\n').Select(Chinese));
            var prefix = value.Substring(0, value.Length - value.TrimStart().Length);
            var suffix = value.Substring(value.TrimEnd().Length);
            var body = value.Trim();
            // Surrounding whitespace is kept: "  Tier 3 " gives prefix "  ", body "Tier 3", suffix
            // " ", and only the body is translated.
            if (body != value) return prefix + Chinese(body) + suffix;

            Match match;
            // Patterns are tried in order and the first match wins, so specific shapes come before
            // broad ones such as "^(.+) or higher$".
            match = Match(body, @"^Increase Solar Sail lifetime by (\d+) seconds\. Early upgrades target 15 minutes total; later upgrades remain available\.$");
            if (match.Success) return $"太阳帆寿命增加 {match.Groups[1].Value} 秒。早期升级的总寿命目标为 15 分钟；后期仍可继续升级。";
            match = Match(body, @"^(.+) — (Advanced|Pro|Stellar)$");
            if (match.Success) return Chinese(match.Groups[1].Value) + " — " + Chinese(match.Groups[2].Value);
            match = Match(body, @"^Requires a tier (\d+)( furnace| assembler) or higher\.$");
            // "Requires a tier 3 furnace or higher." becomes "需要 3 级或更高级熔炉。"; " assembler" selects
            // 制造台.
            if (match.Success) return $"需要 {match.Groups[1].Value} 级或更高级{(match.Groups[2].Value == " furnace" ? "熔炉" : "制造台")}。";
            match = Match(body, @"^An alternative production route for (.+)\.$");
            if (match.Success) return Chinese(match.Groups[1].Value) + "的替代生产工艺。";
            match = Match(body, @"^Produce (.+) using the listed inputs\.$");
            if (match.Success) return "使用所列原料生产" + Chinese(match.Groups[1].Value) + "。";
            match = Match(body, @"^(.+) deposit$");
            if (match.Success) return Chinese(match.Groups[1].Value) + "矿床";
            match = Match(body, @"^Show (.+) Vein Labels$");
            if (match.Success) return "显示" + Chinese(match.Groups[1].Value) + "矿脉标签";
            match = Match(body, @"^First (.+)$");
            if (match.Success) return "首次生产" + Chinese(match.Groups[1].Value);
            const string solarTail = " Need more power? Solar Sails generate more power in Astral. Explore Orbital Production and Ray Receivers to expand your energy supply.";
            if (body.EndsWith(solarTail, StringComparison.Ordinal))
                return Chinese(body.Substring(0, body.Length - solarTail.Length)) + "\n" + Chinese(solarTail.Trim());
            match = Match(body, @"^At \{0\}, you produced your first (.+)\.$");
            // The {0} placeholder is copied literally into the output.
            if (match.Success) return "在 {0}，你首次生产了" + Chinese(match.Groups[1].Value) + "。";
            match = Match(body, @"^Produce your first (.+)\.$");
            if (match.Success) return "首次生产" + Chinese(match.Groups[1].Value) + "。";
            match = Match(body, @"^Produce 1 (.+)$");
            if (match.Success) return "生产 1 个" + Chinese(match.Groups[1].Value);
            match = Match(body, @"^Increases Icarus's hand-crafting speed by (\d+)%\. Does not affect factory machines\.$");
            if (match.Success) return "伊卡洛斯手工制造速度提高 " + match.Groups[1].Value + "%。不影响工厂机器。";
            match = Match(body, @"^Increase maximum cruising speed to (\d+) m/s\.$");
            if (match.Success) return "最大巡航速度提高至 " + match.Groups[1].Value + " m/s。";
            match = Match(body, @"^Normal-route industrial tier: ([\d]+)\.(?: Available recipe tiers: ([\d /]+)\.)?$");
            // The second group is optional, so the available-tiers sentence is added only when the
            // input has it.
            if (match.Success) return "普通工艺设备等级：" + match.Groups[1].Value + "。" + (match.Groups[2].Success ? "可用工艺等级：" + match.Groups[2].Value + "。" : "");
            match = Match(body, @"^Undo: (\d+) constructions dismantled; (\d+) changed/removed entries skipped; (\d+) blocked \(kept for retry\)\.$");
            if (match.Success) return "已撤销：拆除 " + match.Groups[1].Value + " 个；跳过已改变 / 已移除记录 " + match.Groups[2].Value + " 个；受阻 " + match.Groups[3].Value + " 个（保留以便重试）。";
            match = Match(body, @"^GRAPHICS · active: (.+) · (.+)$");
            if (match.Success) return "画面 · 当前：" + Chinese(match.Groups[1].Value) + " · " + match.Groups[2].Value;
            match = Match(body, @"^GPU API: (.+) · settings affect rendering, not factory ticks\.$");
            if (match.Success) return "图形 API：" + match.Groups[1].Value + " · 仅影响渲染，不改变工厂模拟频率。";
            match = Match(body, @"^Multiplayer: the host controls stacks\. Current host limits: (.+) / (.+)$");
            if (match.Success) return "联机：堆叠由主机设置。当前上限：" + Chinese(match.Groups[1].Value) + " / " + Chinese(match.Groups[2].Value);
            match = Match(body, @"^Ghost sorter connections and Shift-drag: (.+)$");
            if (match.Success) return "待建分拣器连接与 Shift 拖拽：" + Chinese(match.Groups[1].Value);
            match = Match(body, @"^Utilities comparison: (BEFORE|AFTER) · keep camera and game speed unchanged · (.+) s$");
            if (match.Success) return "Utilities 对比：" + Chinese(match.Groups[1].Value) + " · 保持视角和游戏速度不变 · " + match.Groups[2].Value + " 秒";
            match = Match(body, @"^(Before|After): (.+)$");
            if (match.Success)
                return Chinese(match.Groups[1].Value) + "：" + match.Groups[2].Value.Replace(
                    "Same camera; game-speed or factory activity changes can still affect results.",
                    Chinese("Same camera; game-speed or factory activity changes can still affect results."));
            string[][] settingFragments = {
                new[] {"Screen size: ","屏幕尺寸："}, new[] {"LOD bias: ","LOD 偏移："}, new[] {"FPS cap: ","帧率上限："},
                new[] {"Depth of field: ","景深："}, new[] {"Shadow distance: ","阴影距离："}, new[] {"Particle visual distance: ","粒子显示距离："},
                new[] {"Astral difficulty: ","Astral 难度："}, new[] {"Tier ","等级 "}
            };
            // The first matching prefix wins, and the remainder is translated recursively, for
            // example "FPS cap: " followed by its value.
            foreach (var pair in settingFragments) if (body.StartsWith(pair[0], StringComparison.Ordinal)) return pair[1] + Chinese(body.Substring(pair[0].Length));
            match = Match(body, @"^(.+) or higher$");
            if (match.Success) return Chinese(match.Groups[1].Value) + "或更高级设备";
            match = Match(body, @"^More buildings  (.+)  ›$");
            if (match.Success) return "更多建筑  " + match.Groups[1].Value + "  ›";
            match = Match(body, @"^Settings shortcut: (.+) \(configurable in BepInEx\)\.$");
            if (match.Success) return "设置快捷键：" + match.Groups[1].Value + "（可在 BepInEx 中修改）。";
            match = Match(body, @"^Astral: queued (.+)\. Supply the laboratory to begin research\.$");
            if (match.Success) return "Astral：已将" + Chinese(match.Groups[1].Value) + "加入队列。向研究站供应矩阵即可开始研究。";
            match = Match(body, @"^Undo unavailable: unsupported Nebula dismantle API\. (.+)$");
            if (match.Success) return "无法撤销：当前 Nebula 的拆除接口不受支持。" + match.Groups[1].Value;
            // Checked after the specific "GRAPHICS · active" and "GPU API" patterns, so those keep
            // their own wording; other dot-separated lists are translated piece by piece.
            if (body.Contains(" · ")) return string.Join(" · ", body.Split(new[] { " · " }, StringSplitOptions.None).Select(Chinese));
            // Here value equals body. The game's zh-CN table is tried by key, then by position of
            // the English text; a value it does not hold falls back to its English text.
            string native = NativeText(value, 0x804, true);
            return native != value ? native : english;
        }
    }
}
