// Replacement for the modding library (Jotunn): configs, entities and managers that register what a
// plugin builds into the game stand-in for real (prefabs, creatures, items, pieces, vegetation,
// translations, console commands), plus a blank icon render.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    // The library is itself a plugin: it watches for the game's prefabs and raises the hook once.
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        bool _raised;

        void Update()
        {
            if (_raised || !ZNetScene.instance || !ObjectDB.instance) return;
            _raised = true;
            CreatureManager.RaiseVanillaCreaturesAvailable();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness)
        { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    public class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome;
        public float SpawnChance = 100f, SpawnInterval = 90f, MinAltitude = -1000f, MaxAltitude = 1000f;
        public int MaxSpawned = 1, MinGroupSize = 1, MaxGroupSize = 1;
        public bool SpawnAtDay = true, SpawnAtNight = true;
    }

    public class DropConfig
    {
        public string Item;
        public int MinAmount = 1, MaxAmount = 1;
        public float Chance = 100f;
        public bool LevelMultiplier = true;
    }

    public class CreatureConfig
    {
        public string Name;
        public readonly List<SpawnConfig> SpawnConfigs = new List<SpawnConfig>();
        public readonly List<DropConfig> DropConfigs = new List<DropConfig>();
        public void AddSpawnConfig(SpawnConfig c) => SpawnConfigs.Add(c);
        public void AddDropConfig(DropConfig c) => DropConfigs.Add(c);
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }

        internal Piece.Requirement ToRequirement() => new Piece.Requirement
        {
            m_resItem = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover,
        };
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1, Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public static class PieceTables { public const string Hammer = "_HammerPieceTable"; }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class VegetationConfig
    {
        public Heightmap.Biome Biome;
        public float Max = 1f, MinAltitude = -1000f, MaxAltitude = 1000f, MaxTilt = 90f, MaxTerrainDelta = 10f, TerrainDeltaRadius;
        public int GroupSizeMin = 1, GroupSizeMax = 1;
        public bool BlockCheck = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab;
        public bool FixReference;
        /// <summary>
        /// FixReference is only stored and nothing in this stub reads it, whereas Jotunn uses the
        /// flag to replace the prefab's mock references with the game's real assets.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
    }

    public class CustomCreature
    {
        public GameObject Prefab;
        public CreatureConfig Config;
        public CustomCreature(string name, string basePrefabName, CreatureConfig config)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Config = config;
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public ItemConfig ItemConfig;
        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, new ItemConfig()) { }
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = config;
            if (config.Name != null) ItemDrop.m_itemData.m_shared.m_name = config.Name;
            if (config.Description != null) ItemDrop.m_itemData.m_shared.m_description = config.Description;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public PieceConfig PieceConfig;
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab; Piece = prefab.GetComponent<Piece>(); PieceConfig = config;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect;
        /// <summary>
        /// The fixReference argument is dropped here, so no mock references on the effect are
        /// resolved, unlike in Jotunn.
        /// </summary>
        public CustomStatusEffect(StatusEffect se, bool fixReference) { StatusEffect = se; }
    }

    public class CustomVegetation
    {
        public GameObject Prefab;
        public VegetationConfig Config;
        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config) { Prefab = prefab; Config = config; }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (!Translations.TryGetValue(language, out var d)) Translations[language] = d = new Dictionary<string, string>();
            foreach (var kv in words) d[kv.Key] = kv.Value;
            if (Localization.instance.GetSelectedLanguage() == language) Localization.instance.AddWords(words);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        GameObject _container;

        // custom prefabs first, then the game's, then any loaded object of that name
        public GameObject GetPrefab(string name)
        {
            if (name == null) return null;
            if (_prefabs.TryGetValue(name, out var p) && p) return p;
            return (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
                ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null)
                ?? Cache.GetPrefab<GameObject>(name);
        }

        // the clone sits under an inactive container, so nothing on it wakes up
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!_container)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            var clone = UnityEngine.Object.Instantiate(baseObject, _container.transform, false);
            clone.name = name;
            return clone;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var b = GetPrefab(baseName);
            if (!b) throw new ArgumentException("base prefab " + baseName + " not found");
            return CreateClonedPrefab(name, b);
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            _prefabs[prefab.Prefab.name] = prefab.Prefab;
            ZNetScene.instance?.AddPrefab(prefab.Prefab);
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        public static event Action OnVanillaCreaturesAvailable;
        public readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        internal static void RaiseVanillaCreaturesAvailable() => OnVanillaCreaturesAvailable?.Invoke();

        public void AddCreature(CustomCreature creature)
        {
            var prefab = creature.Prefab;
            var cfg = creature.Config;
            if (cfg.Name != null) prefab.GetComponent<Character>().m_name = cfg.Name;
            if (cfg.DropConfigs.Count > 0)
            {
                var drop = prefab.GetComponent<CharacterDrop>() ?? prefab.AddComponent<CharacterDrop>();
                drop.m_drops = cfg.DropConfigs.Select(d => new CharacterDrop.Drop
                {
                    m_prefab = PrefabManager.Instance.GetPrefab(d.Item), m_amountMin = d.MinAmount, m_amountMax = d.MaxAmount,
                    m_chance = d.Chance / 100f, m_levelMultiplier = d.LevelMultiplier,
                }).ToList();
            }
            foreach (var s in cfg.SpawnConfigs)
                SpawnSystem.m_spawnList.Add(new SpawnSystem.SpawnData
                {
                    m_name = s.Name, m_prefab = prefab, m_biome = s.Biome, m_spawnChance = s.SpawnChance,
                    m_spawnInterval = s.SpawnInterval, m_maxSpawned = s.MaxSpawned, m_groupSizeMin = s.MinGroupSize,
                    m_groupSizeMax = s.MaxGroupSize, m_spawnAtDay = s.SpawnAtDay, m_spawnAtNight = s.SpawnAtNight,
                    m_minAltitude = s.MinAltitude, m_maxAltitude = s.MaxAltitude,
                });
            ZNetScene.instance.AddPrefab(prefab);
            Creatures.Add(creature);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// ObjectDB.instance and ZNetScene.instance must already exist, because the item, its
        /// prefab and its recipe are written into them at once; Jotunn instead keeps added items
        /// and inserts them when the game builds its ObjectDB.
        /// </summary>
        public void AddItem(CustomItem item)
        {
            var db = ObjectDB.instance;
            db.m_items.RemoveAll(i => !i || i.name == item.ItemPrefab.name);
            db.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
            var cfg = item.ItemConfig;
            if (cfg.Requirements.Length == 0) return;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            recipe.m_amount = cfg.Amount;
            recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(cfg.CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_minStationLevel = cfg.MinStationLevel;
            recipe.m_resources = cfg.Requirements.Select(r => r.ToRequirement()).ToArray();
            db.m_recipes.Add(recipe);
        }

        public void AddStatusEffect(CustomStatusEffect se) => ObjectDB.instance.m_StatusEffects.Add(se.StatusEffect);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public Piece.PieceCategory AddPieceCategory(string table, string name)
        {
            if (!_categories.TryGetValue(name, out var c))
                _categories[name] = c = Piece.PieceCategory.Max + _categories.Count;
            var t = PrefabManager.Instance.GetPrefab(table).GetComponent<PieceTable>();
            if (!t.m_categories.Contains(c)) t.m_categories.Add(c);
            return c;
        }

        public void AddPiece(CustomPiece piece)
        {
            var cfg = piece.PieceConfig;
            var p = piece.Piece;
            if (cfg.Name != null) p.m_name = cfg.Name;
            if (cfg.Description != null) p.m_description = cfg.Description;
            if (cfg.Icon) p.m_icon = cfg.Icon;
            p.m_craftingStation = PrefabManager.Instance.GetPrefab(cfg.CraftingStation)?.GetComponent<CraftingStation>();
            p.m_resources = cfg.Requirements.Select(r => r.ToRequirement()).ToArray();
            if (cfg.Category != null) p.m_category = AddPieceCategory(cfg.PieceTable, cfg.Category);
            var table = PrefabManager.Instance.GetPrefab(cfg.PieceTable).GetComponent<PieceTable>();
            table.m_pieces.Add(piece.PiecePrefab);
            ZNetScene.instance.AddPrefab(piece.PiecePrefab);
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        public readonly List<CustomVegetation> Vegetations = new List<CustomVegetation>();
        public void AddCustomVegetation(CustomVegetation v)
        {
            Vegetations.Add(v);
            ZNetScene.instance.AddPrefab(v.Prefab);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization _localization = new CustomLocalization();

        LocalizationManager()
        {
            Localization.OnLanguageChange += () =>
            {
                if (_localization.Translations.TryGetValue(Localization.instance.GetSelectedLanguage(), out var d))
                    Localization.instance.AddWords(d);
            };
        }

        public CustomLocalization GetLocalization() => _localization;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public void AddConsoleCommand(ConsoleCommand cmd) =>
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Skip(1).ToArray()), cmd.IsCheat);
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // a blank sprite named after the object
        public Sprite Render(GameObject target, Quaternion rotation) =>
            new Sprite(target.name, new Texture2D(128, 128) { name = target.name });
    }
}
