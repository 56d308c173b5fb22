// Stand-in for the game (global namespace): starting it. Boot makes the start scene (console, start
// menu, and the vanilla prefabs and shaders that the plugin and its creatures.json name, each with
// just the components the plugin reads); StartWorld enters a world with the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Boot creates the console, the two shared materials and the prefab registry, then the start menu:
/// Content's prefabs all go into ZNetScene, and those with an ItemDrop also go into ObjectDB. Boot
/// must set s_mat and s_fxMat before calling Content, because Child hands them to every mesh and
/// particle renderer it builds. StartWorld then depends on what Boot left behind: it fetches the
/// Player prefab by name through ZNetScene.instance and prints through Console.instance. RandomDir
/// and Pick share Rng, seeded with 1, so their directions and weighted picks repeat identically on
/// every run.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    internal static readonly System.Random Rng = new System.Random(1);

    // a random direction on the ground
    internal static Vector3 RandomDir()
    {
        float a = (float)(Rng.NextDouble() * Math.PI * 2);
        return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
    }

    // one of the entries, each as likely as its weight
    internal static T Pick<T>(List<T> entries, Func<T, float> weight)
    {
        float roll = (float)Rng.NextDouble() * entries.Sum(weight);
        foreach (var e in entries) if ((roll -= weight(e)) <= 0) return e;
        return entries.LastOrDefault();
    }

    // an item prefab dropped with its stack size
    internal static void Drop(GameObject item, Vector3 pos, int stack)
    {
        var drop = Instantiate(item, pos, Quaternion.identity).GetComponent<ItemDrop>();
        if (drop) drop.m_itemData.m_stack = stack;
    }
    public PlayerProfile m_playerProfile;

    void Awake() => instance = this;

    static Material s_mat, s_fxMat;

    public static void Boot()
    {
        new GameObject("Console").AddComponent<Console>();
        new Shader("Legacy Shaders/Particles/Alpha Blended", "_MainTex", "_TintColor");
        s_mat = new Material(new Shader("Custom/Creature", "_MainTex", "_Color", "_Cutoff", "_Glossiness", "_Metallic")) { name = "vanilla" };
        s_fxMat = new Material(new Shader("Legacy Shaders/Particles/Additive", "_MainTex", "_TintColor")) { name = "vanilla_fx" };
        var scene = new GameObject("_NetScene");
        var zs = scene.AddComponent<ZNetScene>();
        var db = scene.AddComponent<ObjectDB>();
        foreach (var p in Content())
        {
            zs.m_prefabs.Add(p);
            if (p.GetComponent<ItemDrop>()) db.m_items.Add(p);
        }
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
    }

    internal static void StartWorld(PlayerProfile profile, World world)
    {
        ZDOMan.instance = new ZDOMan();
        WorldGenerator.Initialize(world);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_world = world;
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Game>().m_playerProfile = profile;
        var cam = new GameObject("GameCamera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        var spawn = new Vector3(0, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0);
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        Console.instance.Print("world " + world.m_name + " started, player " + profile.GetName() + " at " + spawn);
    }

    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name) { m_asset = true };
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Child(GameObject parent, string path, params Type[] components)
    {
        var go = new GameObject(path);
        go.transform.SetParentRaw(parent.transform);
        foreach (var t in components) go.AddComponent(t);
        if (go.GetComponent<MeshRenderer>())
        {
            go.GetComponent<MeshFilter>().sharedMesh = UnityEngine.Mesh.Cube();
            go.GetComponent<MeshRenderer>().sharedMaterial = s_mat;
        }
        if (go.GetComponent<ParticleSystemRenderer>()) go.GetComponent<ParticleSystemRenderer>().sharedMaterial = s_fxMat;
        return go;
    }

    static GameObject MeshChild(GameObject parent, string path, Vector3 scale)
    {
        var go = Child(parent, path, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.localScale = scale;
        return go;
    }

    static GameObject Item(string name, ItemType type, Action<ItemDrop.ItemData.SharedData> setup = null)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(BoxCollider));
        var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_maxStackSize = type == ItemType.Material ? 50 : 1;
        s.m_icons = new[] { new Sprite(name, new Texture2D(64, 64)) };
        MeshChild(go, "attach", new Vector3(0.1f, 1f, 0.1f));
        setup?.Invoke(s);
        return go;
    }

    static GameObject Sfx(string name)
    {
        var go = Prefab(name, typeof(AudioSource), typeof(ZSFX));
        go.GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = name, length = 1f } };
        return go;
    }

    static EffectList Effects(params GameObject[] prefabs) =>
        new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

    static GameObject Station(string name)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(CraftingStation), typeof(BoxCollider));
        go.GetComponent<CraftingStation>().m_name = "$piece_" + name.Replace("piece_", "");
        go.GetComponent<Piece>().m_name = "$piece_" + name.Replace("piece_", "");
        MeshChild(go, "mesh", Vector3.one);
        return go;
    }

    static GameObject Spawner(string name, GameObject spawn)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(SpawnAbility));
        var sa = go.GetComponent<SpawnAbility>();
        sa.m_spawnPrefab = new[] { spawn };
        return go;
    }

    static GameObject Humanoid(string name, Character.Faction faction, float health, params GameObject[] items)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CapsuleCollider), typeof(CharacterDrop), typeof(FootStep));
        var h = go.GetComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        h.m_faction = faction;
        h.m_health = health;
        h.m_defaultItems = items;
        var vis = Child(go, "Visual", typeof(Animator), typeof(LevelEffects));
        Child(vis, "Body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMesh = UnityEngine.Mesh.Cube();
        go.GetComponent<FootStep>().m_feet = new[] { Child(vis, "LeftFoot").transform, Child(vis, "RightFoot").transform };
        return go;
    }

    static List<GameObject> Content()
    {
        var all = new List<GameObject>();
        GameObject Add(GameObject g) { all.Add(g); return g; }

        foreach (var n in new[] { "Stone", "Wood", "Resin", "BoneFragments", "Coins", "Thunderstone" }) Add(Item(n, ItemType.Material));
        var bones = all.First(g => g.name == "BoneFragments");
        var sfxAlert = Add(Sfx("sfx_greydwarf_elite_alerted"));
        Add(Sfx("sfx_greydwarf_elite_idle"));
        var sfxDeath = Add(Sfx("sfx_greydwarf_elite_death"));
        var ragdoll = Add(Prefab("Skeleton_ragdoll", typeof(Ragdoll)));
        var fx = Add(Prefab("vfx_offering", typeof(ParticleSystem)));

        var fireball = Add(Prefab("GoblinShaman_projectile_fireball", typeof(ZNetView), typeof(Projectile), typeof(SphereCollider)));
        var fbVis = Child(fireball, "visual", typeof(ParticleSystem), typeof(Light));
        fireball.GetComponent<Projectile>().m_visual = fbVis;
        var aoe = Add(Prefab("charred_fireball_aoe", typeof(ZNetView), typeof(Aoe), typeof(SphereCollider)));
        Child(aoe, "flames", typeof(ParticleSystem));
        var staffProj = Add(Prefab("staff_fireball_projectile", typeof(ZNetView), typeof(Projectile)));
        Child(staffProj, "visual", typeof(ParticleSystem));

        var sword = Add(Item("skeleton_sword", ItemType.OneHandedWeapon, s =>
        { s.m_attack.m_attackType = Attack.AttackType.Horizontal; s.m_damages.m_slash = 20; s.m_aiAttackRange = 2f; s.m_attack.m_attackRange = 1.8f; }));
        var fbItem = Add(Item("GoblinShaman_attack_fireball", ItemType.OneHandedWeapon, s =>
        {
            s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = fireball;
            s.m_attack.m_projectileVel = 20; s.m_damages.m_fire = 30; s.m_aiAttackRange = 20;
        }));
        Add(Item("Eikthyr_stomp", ItemType.OneHandedWeapon, s =>
        { s.m_attack.m_attackType = Attack.AttackType.Area; s.m_damages.m_lightning = 25; s.m_aiAttackInterval = 6; s.m_attack.m_attackRange = 5; }));

        var skeleton = Add(Humanoid("Skeleton", Character.Faction.Undead, 40, sword));
        var sk = skeleton.GetComponent<Humanoid>();
        sk.m_randomWeapon = new[] { fbItem };
        sk.m_deathEffects = Effects(ragdoll, sfxDeath);
        skeleton.GetComponent<MonsterAI>().m_alertedEffects = Effects(sfxAlert);
        skeleton.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = bones, m_chance = 1f });
        var eik = Add(Humanoid("Eikthyr", Character.Faction.Boss, 500, sword));
        eik.GetComponent<Humanoid>().m_boss = true;
        eik.GetComponent<Humanoid>().m_bossEvent = "boss_eikthyr";

        var player = Add(Prefab("Player", typeof(ZNetView), typeof(Player), typeof(CapsuleCollider)));
        var pl = player.GetComponent<Player>();
        pl.m_health = 100; pl.m_faction = Character.Faction.Players; pl.m_name = "Human";
        Child(Child(player, "Visual", typeof(Animator)), "Body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMesh = UnityEngine.Mesh.Cube();
        pl.m_eye = Child(player, "EyePos").transform;
        pl.m_eye.localPosition = new Vector3(0, 1.6f, 0);

        Add(Item("StaffSkeleton", ItemType.TwoHandedWeapon, s =>
        { s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = Add(Spawner("staff_skeleton_spawner", skeleton)); }));
        Add(Item("GoblinKing_Meteors", ItemType.OneHandedWeapon, s =>
        { s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = Add(Spawner("GoblinKing_meteor_spawner", aoe)); }));
        var staff = Add(Item("StaffFireball", ItemType.TwoHandedWeapon, s =>
        {
            s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = staffProj;
            s.m_attack.m_attackEitr = 25; s.m_attack.m_attackOriginJoint = "RightHand"; s.m_skillType = Skills.SkillType.ElementalMagic;
            s.m_damages.m_fire = 60;
        }));
        Child(staff.transform.Find("attach").gameObject, "gem", typeof(ParticleSystem), typeof(Light));
        Add(Item("SwordIron", ItemType.OneHandedWeapon, s =>
        {
            s.m_attack.m_attackType = Attack.AttackType.Horizontal; s.m_damages.m_slash = 55; s.m_damagesPerLevel.m_slash = 6;
            s.m_toolTier = 2; s.m_maxDurability = 200; s.m_skillType = Skills.SkillType.Swords;
        }));
        var trophy = Add(Item("TrophyGreydwarf", ItemType.Trophy));
        trophy.AddComponent<LODGroup>();
        var belt = Add(Item("BeltStrength", ItemType.Utility));
        var beltSe = ScriptableObject.CreateInstance<SE_Stats>();
        beltSe.name = "BeltStrength"; beltSe.m_addMaxCarryWeight = 150;
        belt.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = beltSe;
        var mead = Add(Item("MeadHealthMinor", ItemType.Consumable));
        var meadSe = ScriptableObject.CreateInstance<SE_Stats>();
        meadSe.name = "Potion_health_minor"; meadSe.m_ttl = 10;
        mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = meadSe;

        var stations = new[] { "piece_workbench", "piece_stonecutter", "forge", "piece_cauldron" }.Select(n => Add(Station(n))).ToList();
        var wall = Add(Prefab("stone_wall_4x2", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider)));
        var wt = wall.GetComponent<WearNTear>();
        wt.m_new = MeshChild(wall, "new", new Vector3(4, 2, 1)); wt.m_worn = MeshChild(wall, "worn", new Vector3(4, 2, 1));
        wt.m_broken = MeshChild(wall, "broken", new Vector3(4, 2, 1));
        wall.GetComponent<Piece>().m_name = "$piece_stonewall4x2";
        wall.GetComponent<Piece>().m_category = Piece.PieceCategory.BuildingStonecutter;

        var table = Add(Prefab("_HammerPieceTable", typeof(PieceTable)));
        var pt = table.GetComponent<PieceTable>();
        pt.m_categories = new List<Piece.PieceCategory> { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting,
            Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture };
        pt.m_pieces = stations.Concat(new[] { wall }).ToList();
        foreach (var st in stations) st.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        Add(Item("Hammer", ItemType.Tool, s => { s.m_buildPieces = pt; s.m_attack.m_attackType = Attack.AttackType.None; }));

        var altar = Add(Prefab("offeraltar_deer", typeof(ZNetView), typeof(BoxCollider)));
        var bowl = Child(altar, "offerbowl", typeof(OfferingBowl)).GetComponent<OfferingBowl>();
        bowl.m_fuelAddedEffects = Effects(fx);
        bowl.m_spawnBossStartEffects = Effects(fx);
        bowl.m_spawnBossDoneffects = Effects(fx);

        var nest = Add(Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(Destructible), typeof(SpawnArea),
            typeof(HoverText), typeof(DropOnDestroyed), typeof(BoxCollider), typeof(LODGroup)));
        nest.layer = 10;
        nest.GetComponent<Destructible>().m_health = 100;
        nest.GetComponent<Destructible>().m_minToolTier = 1;
        nest.GetComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = skeleton });
        nest.GetComponent<SpawnArea>().m_spawnRadius = 2f;
        nest.GetComponent<HoverText>().m_text = "$enemy_greydwarfspawner";
        MeshChild(nest, "nest", new Vector3(3, 2, 3));
        return all;
    }
}
