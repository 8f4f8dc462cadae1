// The start: lays out a BepInEx folder, runs the preloader patcher's Finish, starts the stand-in
// game, registers the plugin infos of Nebula's API and DSPModSave, adds the plugin as the
// chainloader does, starts a game, runs frames, presses Ctrl+F10 and prints what the screen shows.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game", "BepInEx"));
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var dir in new[] { "patchers", "plugins", "config" }) Directory.CreateDirectory(Path.Combine(root, dir));
        File.Copy(Path.Combine(bin, "SolvaRio.GenesisBootstrap.dll"), Path.Combine(root, "patchers", "SolvaRio.GenesisBootstrap.dll"), true);
        File.Copy(Path.Combine(bin, "SolvaRio.dll"), Path.Combine(root, "plugins", "SolvaRio.dll"), true);
        Paths.SetRoot(root);
        AssemblyPatcher.RunPatchers();

        GameLoop.Boot();
        Chainloader.Register("dsp.nebula-multiplayer-api", "NebulaMultiplayerModApi", "2.0.0");
        Chainloader.Register("crecheng.DSPModSave", "DSPModSave", "1.2.2");
        Chainloader.Load<SolvaRio.UtilitiesPlugin>();
        Host.Frames(2);
        DSPGame.StartGame();

        Host.Frames(10);
        Host.Press(KeyCode.LeftControl, KeyCode.F10);
        Host.Frame();
        Console.WriteLine(Host.Text());
    }
}
