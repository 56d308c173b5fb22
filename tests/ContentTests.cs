/*
 * Checks that the plugin's definitions become working game content, using the game that
 * TestGame.Ready sets up before every test. The tests cover cloned creatures with their stats,
 * drops, spawns and models, a boss with a summoning altar, items with recipes and status effects,
 * building pieces, a lair registered as vegetation, and spells of each kind. Some tests change
 * shared state, such as a definitions file beside the plugin, spell and model definitions, or a
 * creature's flying flag. They undo it in finally blocks so later tests still see the standard
 * content. The last tests call the definition helpers directly to pin down ground offsets, upgrade
 * costs and biome parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using WC3Creatures;
using Xunit;

public class ContentTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so TestGame.Ready runs before every one of them.
    /// </summary>
    public ContentTests() => TestGame.Ready();

    /// <summary>
    /// Shortcut to an item prefab's shared item data, which holds the damages, attack settings,
    /// stack size and status effects checked below.
    /// </summary>
    static ItemDrop.ItemData.SharedData Shared(string item) => TestGame.Prefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

    [Fact]
    public void CreatureIsACloneOfItsBaseWithTheDefinitionsStatsDropsAndModel()
    {
        var mage = TestGame.Prefab("WC3_SkeletalMage");
        var h = mage.GetComponent<Humanoid>();
        Assert.Equal(120f, h.m_health);
        Assert.Equal((2f, 5f), (h.m_walkSpeed, h.m_runSpeed));
        Assert.Equal(Character.Faction.Undead, h.m_faction);
        // Exactly one default item, the mage's own attack, and no random weapons, so the clone
        // keeps none of its base's weapons.
        Assert.Equal("WC3_SkeletalMage_attack", h.m_defaultItems.Single().name);
        Assert.Empty(h.m_randomWeapon);
        var attack = Shared("WC3_SkeletalMage_attack");
        Assert.Equal((10f, 15f), (attack.m_damages.m_slash, attack.m_damages.m_fire));
        Assert.Equal(3f, attack.m_aiAttackRange, 3);
        Assert.Equal("attack", attack.m_attack.m_attackAnimation);
        var ai = mage.GetComponent<MonsterAI>();
        Assert.Equal((40f, 32f), (ai.m_viewRange, ai.m_alertRange));
        // CreatureManager.AddCreature divides each DropConfig.Chance by 100, so these fractions
        // stand for chances of 100, 50 and 20 in the drop configs.
        var drops = mage.GetComponent<CharacterDrop>().m_drops.ToDictionary(d => d.m_prefab.name, d => d.m_chance);
        Assert.Equal(new Dictionary<string, float> { ["BoneFragments"] = 1f, ["WC3_Essence_Death"] = 0.5f, ["WC3_Trophy_SkeletalMage"] = 0.2f }, drops);
        // Single fails if the mage was added to the spawn list twice or not at all; the lich must
        // have no spawn entry of its own.
        var spawn = SpawnSystem.m_spawnList.Single(s => s.m_prefab == mage);
        Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, spawn.m_biome);
        Assert.DoesNotContain(SpawnSystem.m_spawnList, s => s.m_prefab == TestGame.Prefab("WC3_Lich"));
        Assert.Equal(2, mage.GetComponent<FootStep>().m_feet.Count(f => f.IsChildOf(mage.transform.Find("Visual"))));
        Assert.Equal(new Vector3(0, 1.76f, 0.25f), h.m_eye.localPosition);
        Assert.Equal(2f, mage.GetComponent<CapsuleCollider>().height);
        // The death effects are sorted with an ordinal comparer first, so their order on the
        // prefab does not matter.
        var death = h.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab.name).ToList();
        Assert.Equal(new[] { "WC3_SkeletalMage_corpse", "sfx_wc3_SkeletalMage_death" }, death.OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void BossGetsItsKeyMusicAbilitiesAndAnAltarThatSummonsIt()
    {
        var lich = TestGame.Prefab("WC3_Lich").GetComponent<Humanoid>();
        Assert.True(lich.m_boss);
        Assert.Equal("defeated_wc3_lich", lich.m_defeatSetGlobalKey);
        Assert.Equal("boss_eikthyr", lich.m_bossEvent);
        // This compares the whole sequence, so the order of the lich's default items counts as
        // well.
        Assert.Equal(new[] { "WC3_Lich_attack", "WC3_Lich_SB_FrostNova", "WC3_Lich_Eikthyr_stomp" }, lich.m_defaultItems.Select(i => i.name));
        var spell = Shared("WC3_Lich_SB_FrostNova");
        Assert.Equal("SB_FrostNova_spawn", spell.m_attack.m_attackProjectile.name);
        Assert.Equal((25f, 8f), (spell.m_aiAttackRange, spell.m_aiAttackInterval));
        Assert.Equal(1.8f, spell.m_attack.m_attackHeight, 3);
        Assert.Equal(10f, Shared("WC3_Lich_Eikthyr_stomp").m_aiAttackInterval);
        var altar = TestGame.Prefab("WC3_Altar_Lich");
        var bowl = altar.GetComponent<OfferingBowl>();
        Assert.Equal(lich.gameObject, bowl.m_bossPrefab);
        // The altar takes three skeletal mage trophies and summons the lich prefab itself.
        Assert.Equal(("WC3_Trophy_SkeletalMage", 3), (bowl.m_bossItem.name, bowl.m_bossItems));
        Assert.Contains(altar, TestGame.Prefab(Jotunn.Configs.PieceTables.Hammer).GetComponent<PieceTable>().m_pieces);
    }

    [Fact]
    public void ItemsGetTheirDamageRecipesEffectsAndSpells()
    {
        var sword = Shared("WC3_Sword_Frostmourne");
        Assert.Equal((66f, 20f, 2), (sword.m_damages.m_slash, sword.m_damages.m_frost, sword.m_toolTier));
        var prefab = TestGame.Prefab("WC3_Sword_Frostmourne").transform.Find("attach");
        Assert.False(prefab.GetComponent<MeshRenderer>().enabled);
        Assert.True(prefab.Find("wc3_mesh"));
        // Single also proves the sword has exactly one recipe; each requirement is compared as
        // (item, amount, amount per level), the fields RequirementConfig.ToRequirement copies.
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "WC3_Sword_Frostmourne");
        Assert.Equal("forge", recipe.m_craftingStation.name);
        Assert.Equal(new[] { ("WC3_Essence_Death", 2, 1), ("Stone", 10, 5) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
        var ring = (SE_Stats)Shared("WC3_Trinket_RingOfProtection").m_equipStatusEffect;
        Assert.Equal(HitData.DamageModifier.Resistant, ring.m_mods.Single(m => m.m_type == HitData.DamageType.Slash).m_modifier);
        // The ring's effect must also be registered in ObjectDB, as ItemManager.AddStatusEffect
        // does, not only referenced by the item.
        Assert.Contains(ring, ObjectDB.instance.m_StatusEffects);
        var potion = (SE_Stats)Shared("WC3_Potion_Healing").m_consumeStatusEffect;
        Assert.Equal((30f, 2f), (potion.m_ttl, potion.m_healthRegenMultiplier));
        // The healing potion recipe yields two potions per craft.
        Assert.Equal(2, ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "WC3_Potion_Healing").m_amount);
        Assert.Equal("Potion_health_minor", Shared("WC3_Potion_Minor").m_consumeStatusEffect.name);
        var staff = Shared("WC3_Staff_Fire");
        Assert.Equal("SB_Fireball_proj", staff.m_attack.m_attackProjectile.name);
        Assert.Equal((20f, 25f, "RightHand"), (staff.m_attack.m_attackEitr, staff.m_attack.m_projectileVel, staff.m_attack.m_attackOriginJoint));
        Assert.Equal(4.8f, staff.m_damagesPerLevel.m_fire, 3);
        Assert.Equal(Attack.AttackType.None, staff.m_secondaryAttack.m_attackType);
        Assert.Equal(Skills.SkillType.BloodMagic, Shared("WC3_Staff_RaiseDead").m_skillType);
        Assert.Equal(20, Shared("WC3_Essence_Death").m_maxStackSize);
    }

    [Fact]
    public void BuildingGoesOnTheWc3TabAndTheLairIsASpawnerWithItsDrops()
    {
        // The ziggurat and the lich altar share one category, which must also be in the hammer
        // table's list. PieceManager.AddPieceCategory gives each new category name a value past
        // Piece.PieceCategory.Max and adds it to a table only once.
        var table = TestGame.Prefab(Jotunn.Configs.PieceTables.Hammer).GetComponent<PieceTable>();
        var zig = TestGame.Prefab("WC3_Building_Ziggurat").GetComponent<Piece>();
        Assert.Contains(zig.gameObject, table.m_pieces);
        Assert.Contains(zig.m_category, table.m_categories);
        Assert.Equal(zig.m_category, TestGame.Prefab("WC3_Altar_Lich").GetComponent<Piece>().m_category);
        Assert.Equal(("piece_stonecutter", "Stone", 30), (zig.m_craftingStation.name, zig.m_resources.Single().m_resItem.name, zig.m_resources.Single().m_amount));
        Assert.Equal(2000f, zig.GetComponent<WearNTear>().m_health);
        Assert.Equal(new Vector3(2.1f, 3f, 2.1f), zig.GetComponent<BoxCollider>().size);
        // Localize must turn the piece's m_name into Ziggurat, so the translation has to be
        // registered by the time this runs.
        Assert.Equal("Ziggurat", Localization.instance.Localize(zig.m_name));

        var lair = TestGame.Prefab("WC3_Lair_Graveyard");
        Assert.Equal((300f, 0), (lair.GetComponent<Destructible>().m_health, lair.GetComponent<Destructible>().m_minToolTier));
        var spawns = lair.GetComponent<SpawnArea>().m_prefabs;
        // The lair spawns the ghoul with weight 1 and the mage with weight 0.5, and both are the
        // very prefabs the plugin registered.
        Assert.Equal(new[] { (Plugin.Creatures["WC3_Ghoul"], 1f), (Plugin.Creatures["WC3_SkeletalMage"], 0.5f) }, spawns.Select(s => (s.m_prefab, s.m_weight)));
        var drops = lair.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed;
        Assert.Equal(("WC3_Essence_Death", 1, 2), (drops.m_drops.Single().m_item.name, drops.m_drops.Single().m_stackMin, drops.m_drops.Single().m_stackMax));
        Assert.Equal("Graveyard", lair.GetComponent<HoverText>().GetHoverText());
        Assert.Equal(10, lair.transform.Find("visual").gameObject.layer);
        // The lair is also registered with ZoneManager as vegetation, for Meadows with Max 0.5.
        var veg = ZoneManager.Instance.Vegetations.Single(v => v.Prefab == lair);
        Assert.Equal((Heightmap.Biome.Meadows, 0.5f), (veg.Config.Biome, veg.Config.Max));
    }

    [Fact]
    public void SpellKindsBuildTheirPrefabsAndUnknownOnesAreRefusedOnce()
    {
        // Each spell kind gives a different component: a missile gets a Projectile that spawns its
        // area effect on hit, an area spell gets an Aoe, and targeted and summoning spells get a
        // SpawnAbility.
        var missile = Spells.Get("SB_Fireball").GetComponent<Projectile>();
        Assert.Equal("SB_FireBlast_aoe", missile.m_spawnOnHit.name);
        Assert.Equal("explosion", Fx.Def("explosion").name);
        Assert.Equal(1, missile.m_hitEffects.m_effectPrefabs.Length);
        var self = Spells.Get("SB_FireBlast").GetComponent<Aoe>();
        // Same instance: the fireball's on-hit prefab is the FireBlast spell prefab itself, so one
        // spell prefab is shared between users.
        Assert.Same(missile.m_spawnOnHit.GetComponent<Aoe>(), self);
        Assert.Equal((4f, 20f), (self.m_radius, self.m_damage.m_fire));
        var target = Spells.Get("SB_FrostNova").GetComponent<SpawnAbility>();
        Assert.Equal("SB_FrostNova_aoe", target.m_spawnPrefab.Single().name);
        Assert.True(target.m_spawnAtTarget);
        var summon = Spells.Get("PS_RaiseDead").GetComponent<SpawnAbility>();
        Assert.Same(Plugin.Creatures["WC3_Ghoul"], summon.m_spawnPrefab.Single());
        Assert.Equal((2, 2, false), (summon.m_minToSpawn, summon.m_maxSpawned, summon.m_spawnAtTarget));

        // Adds a definition whose kind no builder handles. Each failing id must be logged only
        // once however often it is requested, and Get keeps returning null for it.
        Defs.Spells.Add(new SpellDef { Id = "SB_Beam", Kind = "beam" });
        var log = TestGame.Printed(() => { Spells.Get("SB_Beam"); Spells.Get("SB_Beam"); Spells.Get("SB_Nothing"); Spells.Get("SB_Nothing"); });
        Assert.Null(Spells.Get("SB_Beam"));
        Assert.Equal(1, TestGame.Count(log, "spell SB_Beam: beam -> FAILED"));
        Assert.Equal(1, TestGame.Count(log, "spell SB_Nothing not defined"));
    }

    [Fact]
    public void DefinitionThatFailsIsLoggedAndTheRestStillLoad()
    {
        // Three creatures: one whose base prefab does not exist, one with an unknown faction, and
        // a valid one with health 7.
        File.WriteAllText(TestGame.BesidePlugin, @"{ ""creatures"": [
            { ""Id"": ""WC3_Lost"", ""Model"": ""Ghoul"", ""Base"": ""NoSuchBase"" },
            { ""Id"": ""WC3_Odd"", ""Model"": ""Ghoul"", ""Base"": ""Skeleton"", ""Faction"": ""Nobody"" },
            { ""Id"": ""WC3_Fine"", ""Model"": ""Ghoul"", ""Base"": ""Skeleton"", ""Health"": 7 } ] }");
        try
        {
            var log = TestGame.Printed(() =>
            {
                // A second Plugin component reads the file. The private static field behind
                // OnVanillaCreaturesAvailable is then invoked by reflection to run creature
                // loading again, because the stub's Main raises that event only once.
                new GameObject("second loader").AddComponent<Plugin>();
                ((Action)typeof(CreatureManager).GetField("OnVanillaCreaturesAvailable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .GetValue(null))();
            });
            // Each failing creature is logged with its id and left out, while the valid one after
            // them still loads.
            Assert.Contains("WC3_Lost: base NoSuchBase not found", log);
            Assert.Contains("WC3_Odd: System.ArgumentException", log);
            Assert.False(Plugin.Creatures.ContainsKey("WC3_Lost") || Plugin.Creatures.ContainsKey("WC3_Odd"));
            Assert.Equal(7f, TestGame.Prefab("WC3_Fine").GetComponent<Humanoid>().m_health);
        }
        finally
        {
            // Deleting the file and reloading the definitions restores the standard content for
            // the other tests.
            File.Delete(TestGame.BesidePlugin);
            Defs.Load();
        }
    }

    [Fact]
    public void VisualIsLiftedByAnExplicitOffsetOrItsModelsDipAndFlyersAreCentred()
    {
        var ghoul = TestGame.Prefab("WC3_Ghoul");
        // Temporary model entries, both with height_m 2: TestDeep has zmin_m -0.5 and TestShallow
        // has -0.03.
        Defs.Models["TestDeep"] = new ModelInfo { zmin_m = -0.5f, height_m = 2f };
        Defs.Models["TestShallow"] = new ModelInfo { zmin_m = -0.03f, height_m = 2f };
        try
        {
            // An explicit VisualOffsetY wins (0.25). Otherwise TestDeep's dip of 0.5 lifts the
            // visual by 0.5, while the 0.03 dip and a model with no info both give 0. A flyer with
            // TestDeep gets -0.75.
            Assert.Equal(0.25f, Visuals.GroundOffset(ghoul, new CreatureDef { Model = "TestDeep", VisualOffsetY = 0.25f }));
            Assert.Equal(0.5f, Visuals.GroundOffset(ghoul, new CreatureDef { Model = "TestDeep" }));
            Assert.Equal(0f, Visuals.GroundOffset(ghoul, new CreatureDef { Model = "TestShallow" }));
            Assert.Equal(0f, Visuals.GroundOffset(ghoul, new CreatureDef { Model = "NoInfo" }));
            ghoul.GetComponent<Character>().m_flying = true;
            Assert.Equal(-0.75f, Visuals.GroundOffset(ghoul, new CreatureDef { Model = "TestDeep" }));
        }
        finally
        {
            // The ghoul prefab and Defs.Models are shared with other tests, so the flag and the
            // entries are put back.
            ghoul.GetComponent<Character>().m_flying = false;
            Defs.Models.Remove("TestDeep");
            Defs.Models.Remove("TestShallow");
        }
    }

    [Fact]
    public void UpgradeCostAndBiomeRules()
    {
        // Essences and trophies cost 1 per level whatever their Min. Stone costs 10 with Min 20
        // and 1 with Min 1, and an explicit PerLevel of 0 gives 0.
        Assert.Equal(1, new DropDef { Item = "WC3_Essence_Death", Min = 5 }.UpgradeCost);
        Assert.Equal(1, new DropDef { Item = "WC3_Trophy_Lich", Min = 5 }.UpgradeCost);
        Assert.Equal(10, new DropDef { Item = "Stone", Min = 20 }.UpgradeCost);
        Assert.Equal(1, new DropDef { Item = "Stone", Min = 1 }.UpgradeCost);
        Assert.Equal(0, new DropDef { Item = "Stone", Min = 20, PerLevel = 0 }.UpgradeCost);
        // Biome names are matched regardless of case and joined with | into one flags value; an
        // unknown name such as Moon throws ArgumentException.
        Assert.Equal(Heightmap.Biome.Swamp | Heightmap.Biome.Plains, new CreatureDef { Biome = "swamp | Plains" }.BiomeEnum);
        Assert.Throws<ArgumentException>(() => new LairDef { Biome = "Moon" }.BiomeEnum);
    }
}
