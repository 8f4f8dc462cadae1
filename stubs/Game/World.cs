// Stand-in for the game (Assembly-CSharp): the galaxy, planets, factories and their pools, and the
// game's start, save and load. The small world: a rocky planet with a factory, a storage box and a
// planetary station, and a gas giant.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public class PlanetRawData
{
    public float radius;
    /// <summary>The ground is level: its height is the planet's radius in every direction.</summary>
    public float QueryHeight(Vector3 direction) => radius;
}

public class PlanetData
{
    public int id; public string displayName; public EPlanetType type; public float realRadius;
    public PlanetRawData data; public PlanetFactory factory;
}

public class GalaxyData
{
    public readonly List<PlanetData> planets = new List<PlanetData>();
    public PlanetData PlanetById(int id) => planets.FirstOrDefault(p => p.id == id);
}

public class PlanetTransport { public StationComponent[] stationPool = new StationComponent[1]; }
public class GalacticTransport { public StationComponent[] stationPool = new StationComponent[1]; }
public class FactoryStorage { public StorageComponent[] storagePool = new StorageComponent[1]; }

public class GameData
{
    public GalaxyData galaxy;
    public PlanetFactory[] factories;
    public GalacticTransport galacticTransport;
    public GameHistoryData history;
    public Player mainPlayer;
    public PlanetData localPlanet;

    void Build()
    {
        galaxy = new GalaxyData(); history = new GameHistoryData(); galacticTransport = new GalacticTransport(); mainPlayer = new Player();
        foreach (var r in LDB.recipes.dataArray) history.recipeUnlocked.Add(r.ID);
        var rocky = new PlanetData { id = 101, displayName = "Aris", type = EPlanetType.Ocean, realRadius = 200, data = new PlanetRawData { radius = 200 } };
        var gas = new PlanetData { id = 102, displayName = "Gaia Giant", type = EPlanetType.Gas, realRadius = 800, data = new PlanetRawData { radius = 800 } };
        galaxy.planets.Add(rocky); galaxy.planets.Add(gas);
        rocky.factory = new PlanetFactory(this, rocky);
        factories = new[] { rocky.factory };
    }

    /// <summary>A new game: the world, a storage box and a planetary station on the rocky planet.</summary>
    public void NewGame()
    {
        Build();
        var f = factories[0];
        f.NewStorage(new Vector3(0, 200, 20), 2101);
        f.NewStation(new Vector3(20, 200, 0), 2103);
        mainPlayer.package.AddItem(1101, 60, 0, out _);
    }

    /// <summary>
    /// Writes only the history counters, the package, and one factory's entities, storages and
    /// stations, in the order Import reads them back. The game's save covers the whole galaxy.
    /// </summary>
    public void Export(BinaryWriter w)
    {
        var f = factories[0];
        w.Write(history.blueprintLimit); w.Write(history.localStationExtraStorage); w.Write(history.remoteStationExtraStorage);
        mainPlayer.package.Export(w);
        w.Write(f.entityCursor);
        for (int i = 1; i < f.entityCursor; i++) { var e = f.entityPool[i]; w.Write(e.id); w.Write(e.protoId); w.Write(e.pos.x); w.Write(e.pos.y); w.Write(e.pos.z); w.Write(e.storageId); w.Write(e.stationId); }
        for (int i = 1; i < f.factoryStorage.storagePool.Length; i++) f.factoryStorage.storagePool[i].Export(w);
        for (int i = 1; i < f.transport.stationPool.Length; i++) f.transport.stationPool[i].Export(w);
    }

    /// <summary>Loads a saved game: the same world with the saved buildings, storages and stations.</summary>
    public void Import(BinaryReader r)
    {
        Build();
        var f = factories[0];
        history.blueprintLimit = r.ReadInt32(); history.localStationExtraStorage = r.ReadInt32(); history.remoteStationExtraStorage = r.ReadInt32();
        mainPlayer.package.Import(r);
        int cursor = r.ReadInt32();
        for (int i = 1; i < cursor; i++)
        {
            var e = new EntityData { id = r.ReadInt32(), protoId = r.ReadInt16(), pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), storageId = r.ReadInt32(), stationId = r.ReadInt32() };
            f.AddEntityData(e);
            if (e.storageId > 0) { var s = new StorageComponent(0) { id = e.storageId }; f.factoryStorage.storagePool = Append(f.factoryStorage.storagePool, s); }
            if (e.stationId > 0) { var s = new StationComponent { id = e.stationId, entityId = e.id, planetId = f.planetId }; f.transport.stationPool = Append(f.transport.stationPool, s); }
        }
        for (int i = 1; i < f.factoryStorage.storagePool.Length; i++) f.factoryStorage.storagePool[i].Import(r);
        for (int i = 1; i < f.transport.stationPool.Length; i++) f.transport.stationPool[i].Import(r);
    }

    internal static T[] Append<T>(T[] pool, T value) { Array.Resize(ref pool, pool.Length + 1); pool[pool.Length - 1] = value; return pool; }

    public void Destroy() { factories = null; localPlanet = null; }

    public void ArrivePlanet(PlanetData planet) { localPlanet = planet; mainPlayer.planetId = planet?.id ?? 0; }
}

public static class GameSave
{
    public static void SaveCurrentGame(string path)
    {
        using (var w = new BinaryWriter(File.Create(path))) GameMain.data.Export(w);
    }
    public static void LoadCurrentGame(string path)
    {
        if (GameMain.data != null) DSPGame.EndGame();
        var data = new GameData(); GameMain.data = data;
        using (var r = new BinaryReader(File.OpenRead(path))) data.Import(r);
        DSPGame.Begin(data);
    }
}


