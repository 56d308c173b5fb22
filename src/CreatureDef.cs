/*
 * Holds the definition types for creatures, trophies, abilities, altars, model sizes and drops,
 * plus Bosses, which turns a creature definition into extra registered content. AddTrophy creates
 * a trophy item once per model and adds its drop to the creature config. MakeBoss flags the
 * humanoid as a boss and appends a cloned attack item to the caller's list for each ability it can
 * resolve. AddAltar builds an offering piece that spawns the given boss prefab; its item must
 * already resolve as a prefab, so a trophy offered there must be added first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WC3Creatures
{
    public class CreatureDef
    {
        public string Id;
        public string Model;
        public string Base;
        public string Name;
        public string NameRu;
        public float Health;
        public float Height;
        public float Radius;
        public float WalkSpeed;
        public float RunSpeed;
        public float Blunt, Slash, Pierce, Fire, Frost, Poison, Lightning, Spirit;
        public float? VisualOffsetY;
        public TrophyDef Trophy;
        public bool Boss;
        public bool NoSpawn;
        public string Faction;
        public float ViewRange;
        public string MusicFrom;            // vanilla boss prefab whose boss event is reused
        public AltarDef Altar;

        /// <summary>
        /// Splits Biome on '|', trims each part, matches it case-insensitively and ORs the flags,
        /// so "Meadows | BlackForest" sets both bits. An unknown or empty name makes Enum.Parse
        /// throw.
        /// </summary>
        public Heightmap.Biome BiomeEnum => Biome.Split('|')
            .Select(b => (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), b.Trim(), true))
            .Aggregate(Heightmap.Biome.None, (a, b) => a | b);

        public float AttackInterval = 2f;
        public float AttackRangeMul = 1f;
        public string Biome = "Meadows";    // one or more biomes separated by '|'
        public float MinAltitude = -1000f;
        public float MaxAltitude = 1000f;
        public float SpawnChance = 20f;
        public float SpawnInterval = 300f;
        public int MaxSpawned = 3;
        public int GroupMin = 1;
        public int GroupMax = 2;
        public bool Night = true;
        public bool Day = true;
        public List<DropDef> Drops = new List<DropDef>();
        public List<AbilityDef> Abilities = new List<AbilityDef>();
    }

    public class TrophyDef
    {
        public string Name;                 // English offering name
        public string NameRu;
        public string Base = "TrophyGreydwarf";
        /// <summary>
        /// A 0..1 fraction; AddTrophy multiplies it by 100 for the drop config, so 0.15 becomes 15.
        /// </summary>
        public float Chance = 0.15f;
    }

    /// <summary>
    /// MakeBoss treats any ability with a non-null Spell as a spell and ignores its Clone.
    /// </summary>
    public class AbilityDef
    {
        public string Clone;                // vanilla attack prefab to clone (e.g. BossBonemass_attack_summonskeleton)
        public string Spell;                // or a spell entry instead of Clone
        public float Interval;              // AI cooldown seconds
        public float MinRange;
        /// <summary>
        /// Only the exact value "attack" selects the primary animation with two random variants;
        /// any other value, including this default, uses attack2.
        /// </summary>
        public string Anim = "spell";
        public float DamageMult = 1f;
        public float Range = 20f;           // AI engage range when using Spell
    }

    public class AltarDef
    {
        public string Model;
        public string Item;                 // WC3_Trophy_X
        public string Name;                 // English
        public string NameRu;
        public float Health = 3000f;
        public int Count = 3;
        public string Station = "piece_workbench";
        public List<DropDef> Cost = new List<DropDef> { new DropDef { Item = "Stone", Min = 20 } };
    }

    /// <summary>
    /// Looked up by model name; Buildings.MakePiece sizes the collider from height_m and size_m and
    /// lifts the visual by zmin_m.
    /// </summary>
    public class ModelInfo
    {
        public float height_m;              // exact mesh height (world units)
        public float size_m;                // footprint
        public float zmin_m;                // lowest vertex; negative means mesh dips below origin
        public float scale;
    }

    public class DropDef
    {
        public string Item;
        /// <summary>
        /// An explicit PerLevel of 0 or more wins. Otherwise essences and trophies cost 1 and other
        /// items half of Min rounded up, at least 1: Min 20 gives 10, Min 3 gives 2, and Min 1 or 0
        /// gives 1.
        /// </summary>
        public int UpgradeCost => PerLevel >= 0 ? PerLevel
            : ((Item.StartsWith("WC3_Essence_") || Item.StartsWith("WC3_Trophy_")) ? 1 : Math.Max(1, (Min + 1) / 2));
        public int Min = 1;
        public int Max = 1;
        public float Chance = 1f;           // 0..1
        public int PerLevel = -1;           // -1 = derive from Min
    }

    public static class Bosses
    {
        // Trophy: custom item plus a loot roll on the creature.
        public static void AddTrophy(CreatureDef d, Jotunn.Configs.CreatureConfig config)
        {
            // A creature without a trophy gets neither an item nor a drop.
            if (d.Trophy == null) return;
            // The id comes from Model, not Id, so creatures sharing a model share one trophy item.
            string id = "WC3_Trophy_" + d.Model;

            // An existing item is reused, but the drop below is still added for this creature.
            if (!ZNetSceneHas(id))
            {
                var item = new Jotunn.Entities.CustomItem(id, d.Trophy.Base);
                var shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_name = "$item_" + id.ToLowerInvariant();
                shared.m_description = "$item_" + id.ToLowerInvariant() + "_desc";
                var sprite = Icons.Get(d.Model);
                if (sprite) shared.m_icons = new[] { sprite };
                Staffs.Figurine(item.ItemPrefab, d.Model, d.Boss ? 0.6f : 0.35f);
                Jotunn.Managers.ItemManager.Instance.AddItem(item);

                // Without a trophy name, the English label is the creature name plus " trophy",
                // and the Russian label falls back through NameRu to Name.
                Loc.Add(
                    new Dictionary<string, string> {
                        { "item_" + id.ToLowerInvariant(), d.Trophy.Name ?? d.Name + " trophy" },
                        { "item_" + id.ToLowerInvariant() + "_desc", "A trophy from Azeroth. Offer it at a hero altar." } },
                    new Dictionary<string, string> {
                        { "item_" + id.ToLowerInvariant(), d.Trophy.NameRu ?? "Трофей: " + (d.NameRu ?? d.Name) },
                        { "item_" + id.ToLowerInvariant() + "_desc", "Трофей из Азерота. Поднесите его к алтарю героя." } });
            }

            // Roll the trophy on the creature's own loot table.
            config.AddDropConfig(new Jotunn.Configs.DropConfig
            {
                Item = id, Chance = d.Trophy.Chance * 100f,
                MinAmount = 1, MaxAmount = 1, LevelMultiplier = false
            });
        }

        /// <summary>
        /// Spell abilities are processed first and cloned ones after, so the attacks list keeps
        /// that order; each ability that cannot be resolved is skipped with a warning.
        /// </summary>
        public static void MakeBoss(CreatureDef d, Humanoid hum, List<GameObject> attacks)
        {
            hum.m_boss = true;
            // Id is lowercased, so an Id of "WC3_Lich" sets the key "defeated_wc3_lich".
            hum.m_defeatSetGlobalKey = "defeated_" + d.Id.ToLowerInvariant();
            var music = d.MusicFrom != null ? Jotunn.Managers.PrefabManager.Instance.GetPrefab(d.MusicFrom) : null;
            // The boss event is copied only when MusicFrom names a prefab that has a Character;
            // otherwise hum keeps its current event.
            if (music) { var source = music.GetComponent<Character>(); if (source != null) hum.m_bossEvent = source.m_bossEvent; }

            foreach (var a in d.Abilities.Where(x => x.Spell != null))
            {
                var sp = Spells.Def(a.Spell);
                // Both the spell entry and a Spells.Get result are required; if either is missing,
                // only this ability is skipped.
                if (sp == null || !Spells.Get(a.Spell)) { Plugin.Log.LogWarning(d.Id + ": spell " + a.Spell + " unavailable"); continue; }
                // Spell attacks start from a fixed vanilla fireball attack item, and the spell
                // entry is then applied to its shared data; the item id joins the creature id and
                // the spell name.
                var spell = new Jotunn.Entities.CustomItem(d.Id + "_" + a.Spell, "GoblinShaman_attack_fireball");
                var shared = spell.ItemDrop.m_itemData.m_shared;
                Spells.ApplyToAttack(sp, shared);
                var att = shared.m_attack;
                att.m_attackAnimation = a.Anim == "attack" ? "attack" : "attack2";
                att.m_attackRandomAnimations = a.Anim == "attack" ? 2 : 0;
                att.m_attackChainLevels = 0;
                // Attack height is 60% of creature height, with 3 used when Height is 0 or less,
                // and a floor of 1.2: Height 5 gives 3, and Height 1 gives 1.2.
                att.m_attackHeight = Mathf.Max(1.2f, (d.Height > 0 ? d.Height : 3f) * 0.6f);
                att.m_attackStamina = 0;
                shared.m_aiAttackRange = a.Range;
                shared.m_aiAttackRangeMin = a.MinRange;
                // An Interval of 0 or less falls back to an 8-second AI cooldown.
                shared.m_aiAttackInterval = a.Interval > 0 ? a.Interval : 8f;
                shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
                // A multiplier of 1 is skipped; 1.5 scales the item's damage by 1.5.
                if (a.DamageMult != 1f) shared.m_damages.Modify(a.DamageMult);
                Jotunn.Managers.ItemManager.Instance.AddItem(spell);
                attacks.Add(spell.ItemPrefab);
            }
            foreach (var a in d.Abilities.Where(x => x.Spell == null))
            {
                if (!Jotunn.Managers.PrefabManager.Instance.GetPrefab(a.Clone))
                {
                    Plugin.Log.LogWarning(d.Id + ": ability " + a.Clone + " not found");
                    continue;
                }

                var att = new Jotunn.Entities.CustomItem(d.Id + "_" + a.Clone, a.Clone);
                var shared = att.ItemDrop.m_itemData.m_shared;
                var attack = shared.m_attack;
                attack.m_attackAnimation = a.Anim == "attack" ? "attack" : "attack2";
                attack.m_attackRandomAnimations = a.Anim == "attack" ? 2 : 0;
                attack.m_attackChainLevels = 0;
                attack.m_attackOriginJoint = "";
                // Unlike spell abilities, a zero Interval keeps the cloned prefab's own cooldown.
                if (a.Interval > 0) shared.m_aiAttackInterval = a.Interval;
                if (a.DamageMult != 1f) shared.m_damages.Modify(a.DamageMult);
                Jotunn.Managers.ItemManager.Instance.AddItem(att);
                attacks.Add(att.ItemPrefab);
            }
        }

        /// <summary>
        /// Does nothing without an altar entry, and stops with a warning when the offered item or
        /// the altar model can't be found.
        /// </summary>
        public static void AddAltar(CreatureDef d, GameObject bossPrefab, AssetBundle bundle)
        {
            var a = d.Altar; if (a == null) return;
            var item = Jotunn.Managers.PrefabManager.Instance.GetPrefab(a.Item);
            if (!item) { Plugin.Log.LogWarning(d.Id + ": altar item " + a.Item + " not found"); return; }

            var visual = bundle.LoadAsset<GameObject>("wc3_" + a.Model);
            if (!visual) { Plugin.Log.LogWarning(d.Id + ": altar model " + a.Model + " missing"); return; }

            var id = "WC3_Altar_" + d.Model;
            var go = Buildings.MakePiece(id, visual, a.Model, "stone_wall_4x2", a.Health, 0.6f);

            var bowl = go.AddComponent<OfferingBowl>();
            bowl.m_name = "$piece_" + id.ToLowerInvariant();
            bowl.m_useItemText = "$piece_offerbowl_offeritem";
            // The bowl asks for Count copies of this item and spawns bossPrefab between 8 and 25
            // units away after a 4-second delay.
            bowl.m_bossItem = item.GetComponent<ItemDrop>();
            bowl.m_bossItems = a.Count;
            bowl.m_bossPrefab = bossPrefab;
            bowl.m_itemPrefab = null;
            bowl.m_itemSpawnPoint = go.transform;
            bowl.m_setGlobalKey = "";
            bowl.m_spawnBossDelay = 4f;
            bowl.m_spawnBossMinDistance = 8f;
            bowl.m_spawnBossMaxDistance = 25f;
            bowl.m_alertOnSpawn = true;

            // Effects are borrowed from the vanilla deer altar's bowl when it exists; otherwise
            // the new bowl keeps the effect lists it was created with.
            var deerBowl = Jotunn.Managers.PrefabManager.Instance.GetPrefab("offeraltar_deer")?
                .GetComponentInChildren<OfferingBowl>(true);
            if (deerBowl)
            {
                bowl.m_fuelAddedEffects = deerBowl.m_fuelAddedEffects;
                bowl.m_spawnBossStartEffects = deerBowl.m_spawnBossStartEffects;
                bowl.m_spawnBossDoneffects = deerBowl.m_spawnBossDoneffects;
            }

            // For trophies made by AddTrophy this is a localization token, so the altar
            // description embeds that token.
            var itemName = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            Buildings.Register(go, id, a.Cost,
                a.Name ?? "Altar of " + d.Name, a.NameRu ?? "Алтарь: " + (d.NameRu ?? d.Name),
                string.Format("Offer {0} x {1} to summon {2}.", a.Count, itemName, d.Name),
                string.Format("Поднесите {0} x {1}, чтобы призвать: {2}.", a.Count, itemName, d.NameRu ?? d.Name),
                a.Model, a.Station);

            Plugin.Log.LogInfo(string.Format("added altar {0} -> {1} ({2} x {3})", id, d.Id, a.Count, a.Item));
        }

        /// <summary>
        /// True when PrefabManager resolves the name, through UnityEngine.Object's bool conversion.
        /// </summary>
        static bool ZNetSceneHas(string name) => Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
    }
}
