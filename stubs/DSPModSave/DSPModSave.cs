// Stand-in for DSPModSave (crecheng.DSPModSave): mods that implement IModCanSave keep their own
// data beside each game save. Export runs after the game's save; on load, Import (or IntoOtherSave
// for a save without the mod's data) runs before the game's load for LoadOrder.First and after it
// otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;

namespace crecheng.DSPModSave
{
    public interface IModCanSave { void Export(BinaryWriter w); void Import(BinaryReader r); void IntoOtherSave(); }
    public enum LoadOrder { First, Preload, Postload }
    [AttributeUsage(AttributeTargets.Class)] public class ModSaveSettings : Attribute { public LoadOrder LoadOrder { get; set; } = LoadOrder.Postload; }

    public static class ModSave
    {
        static IEnumerable<KeyValuePair<string, IModCanSave>> Mods =>
            Chainloader.PluginInfos.Where(p => p.Value.Instance is IModCanSave).Select(p => new KeyValuePair<string, IModCanSave>(p.Key, (IModCanSave)p.Value.Instance));
        static bool First(IModCanSave mod) => mod.GetType().GetCustomAttributes(typeof(ModSaveSettings), false).Cast<ModSaveSettings>().Any(s => s.LoadOrder == LoadOrder.First);

        /// <summary>Saves the game to path and each mod's data to path + ".moddsv".</summary>
        public static void Save(string path)
        {
            GameSave.SaveCurrentGame(path);
            using (var w = new BinaryWriter(File.Create(path + ".moddsv")))
                foreach (var mod in Mods.ToArray())
                {
                    var ms = new MemoryStream(); using (var mw = new BinaryWriter(ms)) mod.Value.Export(mw);
                    w.Write(mod.Key); var bytes = ms.ToArray(); w.Write(bytes.Length); w.Write(bytes);
                }
        }

        public static void Load(string path)
        {
            var data = new Dictionary<string, byte[]>();
            if (File.Exists(path + ".moddsv"))
                using (var r = new BinaryReader(File.OpenRead(path + ".moddsv")))
                    while (r.BaseStream.Position < r.BaseStream.Length) { var key = r.ReadString(); data[key] = r.ReadBytes(r.ReadInt32()); }
            var mods = Mods.ToArray();
            foreach (var mod in mods.Where(m => First(m.Value))) Give(mod, data);
            GameSave.LoadCurrentGame(path);
            foreach (var mod in mods.Where(m => !First(m.Value))) Give(mod, data);
        }
        static void Give(KeyValuePair<string, IModCanSave> mod, Dictionary<string, byte[]> data)
        {
            if (!data.TryGetValue(mod.Key, out var bytes)) { mod.Value.IntoOtherSave(); return; }
            using (var r = new BinaryReader(new MemoryStream(bytes))) mod.Value.Import(r);
        }
    }
}
