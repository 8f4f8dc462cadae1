/*
 * Runs the BepInEx preloader over throwaway folder layouts to see when the bootstrap patcher
 * reaches the compatibility bridge. Folder builds a fresh BepInEx tree in the temp directory with
 * the patcher copied in. Each named plugin file is copied from the build output when it is the
 * bridge and created empty otherwise. Preload points BepInEx's paths at that tree, runs the
 * patchers, restores the root and reads the flag that the bridge sets in the AppDomain.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Preloader;
using Xunit;

public class PreloaderTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    static string Folder(params string[] files)
    {
        // A new GUID for each call keeps layouts from different calls apart.
        var root = Path.Combine(Path.GetTempPath(), "solvario-preloader-" + Guid.NewGuid().ToString("N"), "BepInEx");
        Directory.CreateDirectory(Path.Combine(root, "patchers"));
        File.Copy(Path.Combine(Bin, "SolvaRio.GenesisBootstrap.dll"), Path.Combine(root, "patchers", "SolvaRio.GenesisBootstrap.dll"));
        foreach (var f in files)
        {
            var path = Path.Combine(root, "plugins", f); Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (Path.GetFileName(f) == "SolvaRio.GenesisCompat.dll") File.Copy(Path.Combine(Bin, "SolvaRio.GenesisCompat.dll"), path); else File.WriteAllText(path, "");
        }
        return root;
    }

    /// <summary>Runs the preloader on the folder; true when the bridge's Finish was reached.</summary>
    static bool Preload(string root)
    {
        Start.Boot();
        // The flag is cleared first so a value left by an earlier run cannot make this one pass.
        AppDomain.CurrentDomain.SetData("SolvaRio.GenesisCompat.Reached", null);
        Paths.SetRoot(root);
        // The finally block restores the root even when the patchers throw, which the failure test
        // relies on.
        try { AssemblyPatcher.RunPatchers(); }
        finally { Paths.SetRoot(Start.Root); }
        return AppDomain.CurrentDomain.GetData("SolvaRio.GenesisCompat.Reached") is true;
    }

    [Fact]
    public void J15_FinishReachesTheBridgeWhenGenesisAndThePluginAreInstalledOnce()
    {
        // One plugin, the other mod and exactly one bridge must reach Finish.
        Assert.True(Preload(Folder("SolvaRio.dll", "Genesis/ProjectGenesis.dll", "Genesis/SolvaRio.GenesisCompat.dll")));
    }

    [Fact]
    public void FinishWithoutTheBridgeOrWithTwoThrowsTheInstallMessage()
    {
        // A missing bridge or two copies of it must throw; the message may sit on the inner
        // exception when the patcher call wraps it.
        foreach (var root in new[] { Folder("SolvaRio.dll", "ProjectGenesis.dll"), Folder("SolvaRio.dll", "ProjectGenesis.dll", "SolvaRio.GenesisCompat.dll", "b/SolvaRio.GenesisCompat.dll") })
        {
            var e = Assert.ThrowsAny<Exception>(() => Preload(root));
            Assert.Contains("install the complete package", (e.InnerException ?? e).Message);
        }
    }

    [Fact]
    public void FinishDoesNothingWhenTheFolderConditionsAreUnmet()
    {
        // An extra test assembly in a subfolder, a second copy of the plugin or a missing second
        // mod each stop Finish from reaching the bridge; ShouldLoad refuses a folder that does not
        // exist.
        Assert.False(Preload(Folder("SolvaRio.dll", "ProjectGenesis.dll", "x/ModJoseGenesisTest.dll", "SolvaRio.GenesisCompat.dll")));
        Assert.False(Preload(Folder("SolvaRio.dll", "a/SolvaRio.dll", "ProjectGenesis.dll", "SolvaRio.GenesisCompat.dll")));
        Assert.False(Preload(Folder("SolvaRio.dll", "SolvaRio.GenesisCompat.dll")));
        Assert.False(SolvaRio.GenesisBootstrap.Loader.ShouldLoad(Path.Combine(Path.GetTempPath(), "no-such-folder-" + Guid.NewGuid())));
    }
}
