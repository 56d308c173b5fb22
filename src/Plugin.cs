/*
 * Loads the creature definitions and the embedded asset bundle on startup, then registers every
 * creature, item, staff, lair and building with Jotunn once vanilla creatures exist. Awake must
 * finish with a bundle before anything else runs; without one it returns early and nothing is
 * registered, not even the console command. AddCreatures runs once, and each definition is wrapped
 * in its own try/catch, so one bad entry is only logged. AddCreature clones a base creature and
 * swaps its model, sounds, attack and stats. ApplyStats is shared with Reload, which pushes edited
 * definitions onto the stored prefabs and onto creatures already in the world.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WC3Creatures
{
    [BepInPlugin(Guid, "WC3 Creatures", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "wc3.creatures";
        public const string Version = "0.8.0";

        internal static ManualLogSource Log;
        // asset bundle kept loaded for the whole session; its clips are referenced
        // by custom sound prefabs, so unloading would leave holes in the game
        private AssetBundle _bundle;
        // creature prefabs keyed by creature id
        internal static readonly Dictionary<string, GameObject> Creatures =
            new Dictionary<string, GameObject>();
        // base range values remembered so reload can scale from them
        private static readonly Dictionary<string, Vector2> BaseRange =
            new Dictionary<string, Vector2>();

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("defs from " + Defs.Load() + ": " + Defs.All.Count);

            // GetManifestResourceStream returns null when no resource has this name, which leaves
            // _bundle null for the check below.
            using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("wc3creatures"))
            {
                if (s != null)
                {
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // at the offset reached until the buffer is full.
                    byte[] data = new byte[s.Length];
                    int i = 0;
                    while (i < data.Length)
                    {
                        i += s.Read(data, i, data.Length - i);
                    }
                    _bundle = AssetBundle.LoadFromMemory(data);
                }
            }
            // Reached both when the resource is missing and when AssetBundle.LoadFromMemory cannot
            // load the bytes.
            if (_bundle == null)
            {
                Log.LogError("asset bundle 'wc3creatures' not embedded");
                return;
            }

            // Translations, icons, sounds and effects are all set up before AddCreatures can fire,
            // because creature registration uses the localization keys and Sounds.Apply.
            AddTranslations();
            Icons.Bundle = _bundle;
            Sounds.Init(_bundle);
            Fx.Init(_bundle);

            // The character and world names are stored only when DevMode.Requested reports true,
            // before the component that reads them is added.
            if (DevMode.Requested(out string ch, out string w))
            {
                DevMode.CharName = ch;
                DevMode.WorldName = w;
                gameObject.AddComponent<DevMode>();
            }

            CreatureManager.OnVanillaCreaturesAvailable += AddCreatures;
            CommandManager.Instance.AddConsoleCommand(new LairCommand());
        }

        private void AddTranslations()
        {
            var en = new Dictionary<string, string>();
            var ru = new Dictionary<string, string>();
            foreach (CreatureDef d in Defs.All)
            {
                en["enemy_" + d.Id.ToLowerInvariant()] = d.Name;
                // A definition without a Russian name shows its English name. Duplicate ids
                // overwrite the earlier entry under the same "enemy_<id>" key.
                ru["enemy_" + d.Id.ToLowerInvariant()] = d.NameRu ?? d.Name;
            }
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("English", en);
            loc.AddTranslation("Russian", ru);
        }

        private void AddCreatures()
        {
            // The handler detaches itself on its first call, so later raises of the event cannot
            // register everything twice.
            CreatureManager.OnVanillaCreaturesAvailable -= AddCreatures;
            foreach (MaterialDef m in Defs.Materials)
            {
                try { Staffs.AddMaterial(m); }
                catch (Exception e) { Log.LogError($"{m.Id}: {e}"); }
            }
            // bosses last
            foreach (CreatureDef d in Defs.All.OrderBy(x => x.Boss))
            {
                try { AddCreature(d); }
                catch (Exception e) { Log.LogError($"{d.Id}: {e}"); }
            }
            foreach (WeaponDef w in Defs.Weapons)
            {
                try { Weapons.Add(w, _bundle); }
                catch (Exception e) { Log.LogError($"{w.Id}: {e}"); }
            }
            foreach (TrinketDef t in Defs.Trinkets)
            {
                try { Trinkets.Add(t); }
                catch (Exception e) { Log.LogError($"{t.Id}: {e}"); }
            }
            foreach (ConsumableDef c in Defs.Consumables)
            {
                try { Consumables.Add(c); }
                catch (Exception e) { Log.LogError($"{c.Id}: {e}"); }
            }
            foreach (StaffDef s in Defs.Staffs)
            {
                try { Staffs.Add(s); }
                catch (Exception e) { Log.LogError($"{s.Id}: {e}"); }
            }
            foreach (LairDef l in Defs.Lairs)
            {
                try { Lairs.Add(l, _bundle); }
                catch (Exception e) { Log.LogError($"{l.Id}: {e}"); }
            }
            foreach (BuildingDef b in Defs.Buildings)
            {
                try { Buildings.Add(b, _bundle); }
                catch (Exception e) { Log.LogError($"{b.Id}: {e}"); }
            }
        }

        private void AddCreature(CreatureDef d)
        {
            // Assets are looked up as "wc3_<Model>"; the corpse variant is optional, but a missing
            // model skips the whole creature.
            var model = _bundle.LoadAsset<GameObject>("wc3_" + d.Model);
            var corpse = _bundle.LoadAsset<GameObject>("wc3_" + d.Model + "_corpse");
            if (model == null)
            {
                Log.LogError($"{d.Id}: model wc3_{d.Model} missing from bundle");
                return;
            }
            // The base prefab must exist because CustomCreature clones it by the name in d.Base.
            if (!PrefabManager.Instance.GetPrefab(d.Base))
            {
                Log.LogError($"{d.Id}: base {d.Base} not found");
                return;
            }

            // The "$enemy_<id>" token matches the keys AddTranslations registered.
            var config = new CreatureConfig
            {
                Name = "$enemy_" + d.Id.ToLowerInvariant(),
            };
            // bosses and no-spawn creatures get no natural spawn
            if (!d.Boss && !d.NoSpawn)
            {
                config.AddSpawnConfig(new SpawnConfig
                {
                    Name = d.Id + "_spawn",
                    Biome = d.BiomeEnum,
                    SpawnChance = d.SpawnChance,
                    SpawnInterval = d.SpawnInterval,
                    MaxSpawned = d.MaxSpawned,
                    MinGroupSize = d.GroupMin,
                    MaxGroupSize = d.GroupMax,
                    SpawnAtDay = d.Day,
                    SpawnAtNight = d.Night,
                    MinAltitude = d.MinAltitude,
                    MaxAltitude = d.MaxAltitude,
                });
            }
            foreach (DropDef dr in d.Drops)
            {
                if (!PrefabManager.Instance.GetPrefab(dr.Item))
                {
                    Log.LogWarning($"{d.Id}: drop item {dr.Item} not found, skipped");
                    continue;
                }
                // Definitions store drop chance as a fraction, for example 0.25 becomes Chance 25.
                // LevelMultiplier lets amounts grow with creature level.
                config.AddDropConfig(new DropConfig
                {
                    Item = dr.Item,
                    MinAmount = dr.Min,
                    MaxAmount = dr.Max,
                    Chance = dr.Chance * 100f,
                    LevelMultiplier = true,
                });
            }
            // This runs while config can still change, before the CustomCreature is built from it.
            Bosses.AddTrophy(d, config);

            var creature = new CustomCreature(d.Id, d.Base, config);
            GameObject prefab = creature.Prefab;
            var humanoid = prefab.GetComponent<Humanoid>();
            humanoid.m_name = "$enemy_" + d.Id.ToLowerInvariant();

            // MakeAttack reads the base's default, random and set weapons, so it must run before
            // those arrays are replaced below.
            Visuals.Swap(prefab, model, d);
            // every WC3 creature has a hit animation, so its attack uses it instead of the base's swing
            var attack = MakeAttack(d, humanoid);
            var weapons = new List<GameObject> { attack };
            if (d.Boss)
            {
                // MakeBoss receives the list, so it can add entries after the generated attack,
                // which stays first.
                Bosses.MakeBoss(d, humanoid, weapons);
            }
            humanoid.m_defaultItems = weapons.ToArray();
            // a WC3 creature carries one weapon, so the base's random wardrobe goes
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            if (corpse != null)
            {
                Visuals.SetCorpse(prefab, corpse, d);
            }
            Sounds.Apply(d, prefab);
            // With a null attack prefab, ApplyStats falls back to the first default item, which is
            // the attack just made.
            ApplyStats(d, prefab, null);
            if (d.Faction != null)
            {
                // Parsing ignores case, but an unknown faction name throws. AddCreatures catches
                // that, so the creature is never added to CreatureManager or Creatures.
                humanoid.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), d.Faction, true);
            }
            // A zero view range keeps the base AI's ranges. For example, 30 gives view 30, alert
            // 24 and hear 30.
            if (d.ViewRange > 0f)
            {
                var ai = prefab.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.m_viewRange = d.ViewRange;
                    ai.m_alertRange = d.ViewRange * 0.8f;
                    ai.m_hearRange = d.ViewRange;
                }
            }
            // decorative creatures that the base type would otherwise drop meat and bones from
            if (d.NoSpawn && d.Drops.Count == 0)
            {
                var drop = prefab.GetComponent<CharacterDrop>();
                if (drop != null)
                {
                    drop.m_drops.Clear();
                }
            }

            // Creatures is filled only after registration succeeds, so it holds no half-built
            // prefabs.
            CreatureManager.Instance.AddCreature(creature);
            Creatures[d.Id] = prefab;
            if (d.Boss)
            {
                Bosses.AddAltar(d, prefab, _bundle);
            }
            Log.LogInfo($"added {d.Id} (base {d.Base}, {d.Health} hp, {d.Biome})");
        }

        /// <summary>
        /// Builds an item named "&lt;id&gt;_attack" by cloning a weapon the base creature can
        /// carry. Reload finds it again by that name.
        /// </summary>
        private static GameObject MakeAttack(CreatureDef d, Humanoid hum)
        {
            // Only Horizontal or Vertical attack types count as melee. A null entry or a missing
            // ItemDrop gives a null type, which is false.
            bool Melee(GameObject i)
            {
                if (i)
                {
                    Attack.AttackType? t = i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackType;
                    return t == Attack.AttackType.Horizontal || t == Attack.AttackType.Vertical;
                }
                return false;
            }
            // The pool takes default items, random weapons and every item in every random set,
            // with destroyed or null entries removed.
            var pool = hum.m_defaultItems.Concat(hum.m_randomWeapon ?? new GameObject[0])
                .Concat((hum.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items))
                .Where(i => i).ToList();
            // A melee weapon is preferred. Otherwise the first item with an ItemDrop is used, and
            // First throws if there is none, which AddCreatures logs.
            GameObject source = pool.FirstOrDefault(Melee) ?? pool.First(i => i.GetComponent<ItemDrop>());
            var item = new CustomItem(d.Id + "_attack", source.name);
            Attack a = item.ItemDrop.m_itemData.m_shared.m_attack;
            a.m_attackAnimation = "attack";
            a.m_attackRandomAnimations = 2;
            a.m_attackChainLevels = 0;
            a.m_attackOriginJoint = "";
            ItemManager.Instance.AddItem(item);
            return item.ItemPrefab;
        }
        
        /// <summary>
        /// Writes health, speeds, damages, attack interval and scaled attack ranges from a
        /// definition onto a prefab. It runs at creation with a null attack prefab and again from
        /// Reload.
        /// </summary>
        public static void ApplyStats(CreatureDef d, GameObject prefab, GameObject attackPrefab)
        {
            var h = prefab.GetComponent<Humanoid>();
            h.m_health = d.Health;
            h.m_walkSpeed = d.WalkSpeed;
            h.m_runSpeed = d.RunSpeed;
            h.m_speed = d.WalkSpeed;
            attackPrefab = attackPrefab ? attackPrefab : h.m_defaultItems.FirstOrDefault();
            if (attackPrefab)
            {
                ItemDrop.ItemData.SharedData s = attackPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // The damage block is replaced whole, so any damage type the definition leaves at
                // zero is cleared.
                s.m_damages = new HitData.DamageTypes
                {
                    m_blunt = d.Blunt, m_slash = d.Slash, m_pierce = d.Pierce,
                    m_fire = d.Fire, m_frost = d.Frost, m_poison = d.Poison,
                    m_lightning = d.Lightning, m_spirit = d.Spirit,
                };
                s.m_aiAttackInterval = d.AttackInterval;
                // scaled from the original values so repeated reloads don't compound
                if (!BaseRange.TryGetValue(attackPrefab.name, out Vector2 baseRange))
                {
                    BaseRange[attackPrefab.name] = baseRange = new Vector2(s.m_aiAttackRange, s.m_attack.m_attackRange);
                }
                s.m_aiAttackRange = baseRange.x * d.AttackRangeMul;
                s.m_attack.m_attackRange = baseRange.y * d.AttackRangeMul;
            }
        }

        // Re-reads the defs and updates both the saved prefabs and anything already spawned.
        public static string Reload()
        {
            string file = Defs.Load();
            int live = 0;
            foreach (CreatureDef d in Defs.All)
            {
                // Without a ZNetScene, for example outside a world, every definition is skipped
                // and the live count stays 0.
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(d.Id) : null;
                if (!prefab)
                {
                    // Reload never creates creatures, so a new definition with no registered
                    // prefab is ignored.
                    continue;
                }
                ApplyStats(d, prefab, ZNetScene.instance.GetPrefab(d.Id + "_attack"));
                // Spawned instances are found by their name beginning with the prefab id followed
                // by "(".
                foreach (Humanoid h in Character.GetAllCharacters().Where(c => c.name.StartsWith(d.Id + "(")).Cast<Humanoid>())
                {
                    h.m_health = d.Health;
                    h.m_walkSpeed = d.WalkSpeed;
                    h.m_runSpeed = d.RunSpeed;
                    h.m_speed = d.WalkSpeed;
                    // Only the instance's network owner recomputes max health, through the private
                    // SetupMaxHealth method reached by reflection.
                    if (h.GetComponent<ZNetView>().IsOwner())
                    {
                        Traverse.Create(h).Method("SetupMaxHealth").GetValue();
                    }
                    // Every matching instance is counted, whether or not this client owns it.
                    live++;
                }
            }
            return $"reloaded {Defs.All.Count} defs from {file}, {live} live creatures updated";
        }
    }
}
