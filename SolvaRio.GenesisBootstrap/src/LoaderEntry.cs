/*
 * Patches no assemblies itself; after preloading, when the plugin folder holds the expected DLL
 * set, it loads the companion compat assembly and calls its static Finish through reflection.
 */
using BepInEx; using System;
using System.IO; using System.Reflection; using System.Collections.Generic;
using Mono.Cecil;
namespace SolvaRio.GenesisBootstrap { public static class Loader { public static IEnumerable<string> TargetDLLs { get { yield break; } }
 /// <summary>
 /// Needs exactly one SolvaRio.dll and one ProjectGenesis.dll anywhere below the folder and no
 /// ModJoseGenesisTest.dll; a missing folder returns false before any search.
 /// </summary>
 public static void Patch(AssemblyDefinition unused) {} public static bool ShouldLoad(string plugins) { return Directory.Exists(plugins)
 && Directory.GetFiles(plugins,"SolvaRio.dll",SearchOption.AllDirectories).Length==1
 && Directory.GetFiles(plugins,"ModJoseGenesisTest.dll",SearchOption.AllDirectories).Length==0
 && Directory.GetFiles(plugins,"ProjectGenesis.dll",SearchOption.AllDirectories).Length==1; }
 public static void Finish() { if(!ShouldLoad(Paths.PluginPath)) return; string[] p=Directory.GetFiles(Paths.PluginPath,"SolvaRio.GenesisCompat.dll",SearchOption.AllDirectories);
 // Zero or duplicate compat DLLs throw instead of choosing one.
 if(p.Length!=1) throw new InvalidOperationException("Utilities: install the complete package, including GenesisCompat and patchers.");
 // GetType with true throws when the type is absent.
 Assembly.LoadFrom(p[0]).GetType("SolvaRio.GenesisCompat.BridgeBootstrap",true).GetMethod("Finish",BindingFlags.Public|BindingFlags.Static).Invoke(null,null); }
} }
