// Stand-in for the game (global namespace): the networked world on this machine (ZNet, ZNetScene,
// ZNetView, ZDOs), zones, terrain height and biome from the world's seed, and the natural spawn list.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same string gives the same hash on every run
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

// One networked object's state: prefab, position, rotation and named values.
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent, Distant;
    public ObjectType Type;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public void Set(int key, float value) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public float GetFloat(int key, float defaultValue = 0f) => m_values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    public long GetLong(int key, long defaultValue = 0) => m_values.TryGetValue(key, out var v) && v is long l ? l : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly long m_sessionID = 1;
    uint m_nextUid = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    internal IEnumerable<ZDO> Near(Vector3 p, float radius) =>
        m_objectsByID.Values.Where(z => Vector3.Distance(z.GetPosition(), p) <= radius).ToList();

    // all at once: returns true when the scan is complete
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }
}

/// <summary>
/// IsServer always returns true in this stub, unlike the game, where only the hosting machine's
/// instance returns true.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    // this machine hosts the world
    public bool IsServer() => true;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    internal static ZDO s_initZDO;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.LastOrDefault(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.LastOrDefault(p => p && p.name.GetStableHashCode() == hash);

    internal void AddPrefab(GameObject prefab)
    {
        m_prefabs.RemoveAll(p => !p || p.name == prefab.name);
        m_prefabs.Add(prefab);
    }

    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != null) ZDOMan.instance?.DestroyZDO(nview.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    // objects that exist only as ZDOs get their instance once the player comes near
    void Update()
    {
        var p = Player.m_localPlayer;
        if (!p || ZDOMan.instance == null) return;
        // Instances are only ever created here and are never removed when the player walks away,
        // unlike the game, which also destroys instances that leave the active area.
        foreach (var zdo in ZDOMan.instance.Near(p.transform.position, 100f).Where(z => !m_instances.ContainsKey(z)))
        {
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            s_initZDO = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { s_initZDO = null; }
        }
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(point));
}

// An object in the world gets its ZDO when it wakes and keeps its position in it.
public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true, m_distant;
    public ZDO.ObjectType m_type;
    ZDO m_zdo;

    void Awake()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = ZNetScene.s_initZDO;
        if (m_zdo == null)
        {
            var prefab = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent; m_zdo.Distant = m_distant; m_zdo.Type = m_type;
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    void Update()
    {
        m_zdo?.SetPosition(transform.position);
        m_zdo?.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Ownership here is just having a ZDO, so every live view counts as its owner, unlike the
    /// game, which compares the ZDO's owner with this session.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// Terrain height and biome as smooth functions of position, phased by the world's seed.
public class WorldGenerator
{
    public static WorldGenerator instance;
    readonly int m_seed;
    readonly float m_ox, m_oz;

    public WorldGenerator(World world)
    {
        m_seed = world.m_seed;
        var r = new System.Random(m_seed);
        m_ox = (float)r.NextDouble() * 1000f;
        m_oz = (float)r.NextDouble() * 1000f;
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world);
    public int GetSeed() => m_seed;

    public float GetHeight(float x, float z) =>
        ZoneSystem.WaterLevel + 12f + 6f * Mathf.Sin((x + m_ox) * 0.011f) * Mathf.Cos((z + m_oz) * 0.009f);

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored in this stub, which picks only Meadows,
    /// BlackForest or Mountain from distance to the origin and two waves, unlike the game, which
    /// uses both arguments in its biome rules.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = new Vector2(x, z).magnitude;
        if (d > 6000f) return Heightmap.Biome.Mountain;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        return Mathf.Sin((x + m_oz) * 0.004f) + Mathf.Cos((z + m_ox) * 0.004f) > 0 ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
    }
}

// 64 m zones, generated around the local player as it moves.
public class ZoneSystem : MonoBehaviour
{
    public const float WaterLevel = 30f, ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = WaterLevel;
    public int m_activeArea = 1;
    readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        var z = GetZone(p.transform.position);
        for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
                m_generatedZones.Add(new Vector2s(z.x + dx, z.y + dy));
    }

    public static Vector2i GetZone(Vector3 p) =>
        new Vector2i(Mathf.FloorToInt((p.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2) / ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
    public bool IsZoneGenerated(Vector2i zone) => m_generatedZones.Contains(new Vector2s(zone.x, zone.y));

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    /// <summary>
    /// The height margin is ignored and no solid objects are probed; the result is the terrain
    /// function's height, unlike the game, which casts a ray down onto solid colliders.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }
}

// The game's list of natural spawns per biome.
public static class SpawnSystem
{
    public class SpawnData
    {
        public string m_name;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_spawnChance, m_spawnInterval, m_minAltitude, m_maxAltitude;
        public int m_maxSpawned, m_groupSizeMin, m_groupSizeMax;
        public bool m_spawnAtDay, m_spawnAtNight;
    }

    public static readonly List<SpawnData> m_spawnList = new List<SpawnData>();
}
