/*
 * Builds lair prefabs from definitions. Each one clones a base spawner prefab, swaps its visuals
 * and collider for the WC3 model, and rewrites its Destructible, hover text, SpawnArea and death
 * drops from the LairDef. The finished prefab is registered as custom vegetation for its biome,
 * and its display name is added in English and Russian. LairDef carries the settings and LairSpawn
 * describes one weighted creature entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WC3Creatures
{
    /// <summary>
    /// These are the settings for one lair type, and Lairs.Add reads them. The default Base is the
    /// prefab that gets cloned.
    /// </summary>
    public class LairDef
    {
        public string Id;                 // префаб-ID логова
        public string Base = "Spawner_GreydwarfNest";
        public string Model;              // имя ассета модели
        public string Name;
        public string NameRu;
        public string Biome = "Meadows";
        public float Health = 300;
        public float Footprint = 0.6f;    // множитель ширины хитбокса
        public float Sink = 0.1f;
        public List<LairSpawn> Spawns = new List<LairSpawn>();
        public float Interval = 30f;      // сек между порожденьями
        public int MaxNear = 3;
        public int MaxTotal = 6;
        public float TriggerDistance = 50f;
        public float LevelUpChance = 10;
        /// <summary>
        /// LairPopulate uses this value as a chance per zone, capped at 1.
        /// </summary>
        public float PerZone = 0.08f;     // макс. лагерей такого типа на зону
        public float MinAltitude = 1f;
        public float MaxAltitude = 1000f;
        public List<DropDef> Drops = new List<DropDef>();

        /// <summary>
        /// Parsing of the biome string is handed off to CreatureDef by building a temporary
        /// instance.
        /// </summary>
        public Heightmap.Biome BiomeEnum
        {
            get { return new CreatureDef { Biome = Biome }.BiomeEnum; }
        }
    }

    /// <summary>
    /// One creature entry for the SpawnArea: its weighted chance and its level range.
    /// </summary>
    public class LairSpawn
    {
        public string Id;
        public float Weight = 1;
        public int MinLevel = 1;
        public int MaxLevel = 2;
    }

    public static class Lairs
    {
        /// <summary>
        /// If the model asset or the base prefab is missing, an error is logged and nothing is
        /// registered.
        /// </summary>
        public static void Add(LairDef d, AssetBundle bundle)
        {
            GameObject model = bundle.LoadAsset<GameObject>("wc3_" + d.Model);
            if (!model)
            {
                Plugin.Log.LogError(d.Id + ": model wc3_" + d.Model + " missing");
                return;
            }
            GameObject baseP = PrefabManager.Instance.GetPrefab(d.Base);
            if (!baseP)
            {
                Plugin.Log.LogError(d.Id + ": base " + d.Base + " not found");
                return;
            }

            // The clone keeps the base's components. Its children, colliders and LOD group are
            // removed so only the new model remains; the children are copied to a list first so
            // that destroying them does not disturb the loop.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(d.Id, baseP);

            // берём сетап базового префаба: Destructible, SpawnArea, HoverText, ZNetView
            foreach (Transform c in prefab.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            foreach (Collider c in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            var oldLod = prefab.GetComponent<LODGroup>();
            if (oldLod) UnityEngine.Object.DestroyImmediate(oldLod);

            GameObject vis = UnityEngine.Object.Instantiate(model, prefab.transform, false);
            vis.name = "visual";
            // Sink lowers the model into the ground by that many metres.
            vis.transform.localPosition = new Vector3(0, -d.Sink, 0);
            var anim = vis.GetComponent<Animator>();
            // The Animator is set to cull completely, so it stops updating while off screen.
            if (anim) anim.cullingMode = AnimatorCullingMode.CullCompletely;
            Visuals.FixMaterials(vis, "Custom/Creature");

            // коллайдер по габаритам модели: высота = z-протяжение, ширина = диаметр
            float height = 3f, diam = 4f;
            if (Defs.Models.TryGetValue(d.Model, out ModelInfo mi))
            {
                // The part of the model below its origin is subtracted from its height. Example:
                // height_m 4 and zmin_m −0.5 give 3.5, and the result is never less than 1.5.
                height = Mathf.Max(1.5f, mi.height_m + Mathf.Min(0, mi.zmin_m));
                diam = mi.size_m;
            }
            var col = prefab.AddComponent<BoxCollider>();
            // With a diameter of 4 and a Footprint of 0.6, the box is 2.4 m wide. Centring it at
            // half height puts its bottom at the prefab origin.
            col.size = new Vector3(diam * d.Footprint, height, diam * d.Footprint);
            col.center = new Vector3(0, height * 0.5f, 0);
            // Every object, including the new visual, is moved onto the base prefab's layer so the
            // lair collides like the base.
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = baseP.layer;

            var dest = prefab.GetComponent<Destructible>();
            if (dest)
            {
                dest.m_health = d.Health;
                dest.m_minToolTier = 0;                 // бьётся любым оружием
                dest.m_spawnWhenDestroyed = null;       // дроп идёт через DropOnDestroyed, а не ванильный спавн-обломки
            }

            // подсказка при наведении — локализованное имя логова
            var hover = prefab.GetComponent<HoverText>();
            if (!hover) hover = prefab.AddComponent<HoverText>();
            // This key must match the one added to the localization at the end of this method.
            hover.m_text = "$piece_" + d.Id.ToLowerInvariant();
            // SpawnArea базы: состав, интервал, лимиты, радиус
            var sa = prefab.GetComponent<SpawnArea>();
            if (sa)
            {
                // The base's spawn list is replaced entirely. This mod's own creatures are looked
                // up before the global prefabs, and missing ones are skipped.
                sa.m_prefabs = new List<SpawnArea.SpawnData>();
                foreach (var s in d.Spawns)
                {
                    GameObject sp = Plugin.Creatures.TryGetValue(s.Id, out var own) ? own : PrefabManager.Instance.GetPrefab(s.Id);
                    if (!sp) { Plugin.Log.LogWarning(d.Id + ": spawn " + s.Id + " not found"); continue; }
                    sa.m_prefabs.Add(new SpawnArea.SpawnData {
                        m_prefab = sp, m_weight = s.Weight, m_minLevel = s.MinLevel, m_maxLevel = s.MaxLevel
                    });
                }
                sa.m_spawnIntervalSec = d.Interval;
                sa.m_maxNear = d.MaxNear;
                sa.m_maxTotal = d.MaxTotal;
                sa.m_triggerDistance = d.TriggerDistance;
                sa.m_levelupChance = d.LevelUpChance;
                // The base radius is kept if it is larger. Example: a diameter of 4 gives at least
                // 3.4 m, so creatures appear outside the collider.
                sa.m_spawnRadius = Mathf.Max(sa.m_spawnRadius, diam * 0.6f + 1f);
            }
            else
            {
                Plugin.Log.LogWarning(d.Id + ": base has no SpawnArea");
            }

            // дроп на смерть: все предметы как group (oneOfEach), с вероятностью 1
            var drop = prefab.GetComponent<DropOnDestroyed>();
            if (drop && d.Drops.Count > 0)
            {
                // Items whose prefab cannot be found are dropped from the list. Setting min and
                // max to the count with oneOfEach yields every remaining item once.
                var drops = d.Drops.Where(x => PrefabManager.Instance.GetPrefab(x.Item)).Select(x => new DropTable.DropData
                {
                    m_item = PrefabManager.Instance.GetPrefab(x.Item),
                    m_stackMin = x.Min, m_stackMax = x.Max, m_weight = 1
                }).ToList();
                drop.m_dropWhenDestroyed = new DropTable
                {
                    m_drops = drops, m_dropMin = drops.Count, m_dropMax = drops.Count, m_dropChance = 1,
                    m_oneOfEach = true
                };
            }

            // Placement is limited to tilt under 20 and terrain variation of 2 m within half the
            // model diameter.
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(prefab, false, new VegetationConfig
            {
                Biome = d.BiomeEnum,
                Max = d.PerZone,                  // доля зон биома, где встречается этот тип логова (0.05 = в ~5%)
                GroupSizeMin = 1, GroupSizeMax = 1,
                BlockCheck = true,
                MinAltitude = d.MinAltitude, MaxAltitude = d.MaxAltitude,
                MaxTilt = 20,
                MaxTerrainDelta = 2f, TerrainDeltaRadius = diam * 0.5f
            }));

            // The Russian name falls back to the English Name when NameRu is null.
            Loc.Add(new Dictionary<string, string> {{ "piece_" + d.Id.ToLowerInvariant(), d.Name }},
                new Dictionary<string, string> {{ "piece_" + d.Id.ToLowerInvariant(), d.NameRu ?? d.Name }});

            // When the SpawnArea is missing, the spawn-type count is logged as 0.
            Plugin.Log.LogInfo("added lair " + d.Id + " (" + d.Biome + ", "
                + (sa != null ? sa.m_prefabs.Count : 0) + " spawn types, destructible=" + (dest != null)
                + ", hover=" + (hover != null) + ", drop=" + (drop != null) + ")");
        }
    }
}
