/*
 * Boots the plugin once for the whole run inside a temporary BepInEx root, then starts a game, so
 * every test shares one plugin instance. Parallel test runs are switched off because all tests use
 * this shared static state. NewGame and OpenPanel put the game and the panel into a known state
 * before each test.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The start as the example does it, once for the whole test run.</summary>
static class Start
{
    /// <summary>
    /// A fresh folder for each run, so config files from earlier runs are never read.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "solvario-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
    static SolvaRio.UtilitiesPlugin plugin;
    /// <summary>
    /// Boots on first use.
    /// </summary>
    internal static SolvaRio.UtilitiesPlugin Plugin { get { Boot(); return plugin; } }
    internal static string ConfigFile => Path.Combine(Paths.ConfigPath, "com.mellatia.utilities.cfg");

    internal static void Boot()
    {
        if (plugin != null) return;
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // Set before the plugin loads, so the plugin's config and ConfigFile both point into the
        // temporary folder.
        Paths.SetRoot(Root);
        GameLoop.Boot();
        // Both are registered before Load so they are already present when the plugin loads.
        Chainloader.Register("dsp.nebula-multiplayer-api", "NebulaMultiplayerModApi", "2.0.0");
        Chainloader.Register("crecheng.DSPModSave", "DSPModSave", "1.2.2");
        plugin = Chainloader.Load<SolvaRio.UtilitiesPlugin>();
        Host.Frames(2);
        DSPGame.StartGame();
        Host.Frames(3);
    }

    /// <summary>A fresh game on the rocky planet, the panel closed.</summary>
    internal static void NewGame()
    {
        Boot();
        if (plugin.PanelOpen) plugin.ClosePanel();
        DSPGame.StartGame(); Host.Frames(2);
    }

    internal static void OpenPanel(string tab = null)
    {
        // Reads plugin directly, so Boot must already have run; Ctrl+F10 toggles the panel.
        if (!plugin.PanelOpen) { Host.Press(KeyCode.LeftControl, KeyCode.F10); Host.Frame(); }
        if (tab != null) { Host.Click(tab); Host.Frame(); }
    }
}
