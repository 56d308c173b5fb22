// Stand-in for the game (global namespace): characters, items, attacks, hits, status effects,
// projectiles, area effects and spawners. Plain: only what the plugin reads and what its jobs show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Plain versions of the game's characters, items and attacks that act directly in the scene.
/// Humanoid.StartAttack pays the attack cost, arms a half-second attack timer and calls
/// Attack.Fire, which either instantiates projectile prefabs set up with a HitData or damages every
/// live character within reach in front. Character.Damage subtracts the hit's total and, at zero
/// health, plays the death effects, rolls the CharacterDrop entries and destroys the object through
/// ZNetScene. Projectiles test the whole segment flown each frame, Aoe zones hit everyone within
/// their radius on an interval, and SpawnAbility instantiates creatures near the caster or its
/// target. All characters are found through one static list that is filled in Awake and emptied in
/// OnDestroy.
/// </summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_inheritParentRotation, m_inheritParentScale, m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab))
        {
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_inheritParentScale && baseParent) go.transform.localScale = baseParent.localScale;
            if (e.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }

        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier;
            m_pierce += o.m_pierce * multiplier; m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier;
            m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier; m_lightning += o.m_lightning * multiplier;
            m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public short m_toolTier;
    Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier, m_runStaminaDrainModifier, m_addMaxCarryWeight;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void AddStatusEffect(StatusEffect se) { if (se && !m_statusEffects.Contains(se)) m_statusEffects.Add(se); }
    public void RemoveStatusEffect(StatusEffect se) => m_statusEffects.Remove(se);
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "", m_attackOriginJoint = "";
    public int m_attackRandomAnimations, m_attackChainLevels, m_projectiles = 1;
    public float m_attackRange = 1.5f, m_attackHeight = 1f, m_attackStamina = 20f, m_attackEitr, m_attackHealthPercentage;
    public GameObject m_attackProjectile, m_spawnOnTrigger;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f, m_launchAngle;
    public bool m_useCharacterFacing;

    // melee hits what is in reach in front; a projectile attack fires its projectile prefab
    internal void Fire(Humanoid who, ItemDrop.ItemData weapon, Character target)
    {
        var dir = target ? (target.GetCenterPoint() - who.GetEyePoint()).normalized : who.GetLookDir();
        if (m_attackType == AttackType.Projectile && m_attackProjectile)
        {
            var origin = who.GetEyePoint() + dir * 0.5f;
            for (int i = 0; i < Math.Max(1, m_projectiles); i++)
            {
                var go = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
                var hit = new HitData { m_damage = weapon.GetDamage(), m_dir = dir };
                hit.SetAttacker(who);
                go.GetComponent<Projectile>()?.Setup(who, dir * m_projectileVel, hit);
                go.GetComponent<SpawnAbility>()?.Setup(who, target);
            }
            return;
        }
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            if (c == who || c.IsDead()) continue;
            var to = c.transform.position - who.transform.position;
            if (to.magnitude > m_attackRange + 0.5f || Vector3.Dot(to, dir) < 0) continue;
            var hit = new HitData { m_damage = weapon.GetDamage(), m_point = c.GetCenterPoint(), m_dir = to.normalized };
            hit.SetAttacker(who);
            c.Damage(hit);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torso, Misc, Shoulder, Utility, Tool, Trinket = 24 }
        public enum AiTarget { Enemy, FriendHurt, Friend }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_toolTier;
            public bool m_teleportable = true;
            public float m_maxDurability = 100f, m_attackForce;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f;
            public AiTarget m_aiTargetType;
            public StatusEffect m_equipStatusEffect, m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1, m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public HitData.DamageTypes GetDamage()
        {
            var d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return d;
        }

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        var item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) return;
        }
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_flying;
    public string m_bossEvent = "", m_defeatSetGlobalKey = "";
    public float m_health = 10f, m_walkSpeed = 2f, m_runSpeed = 4f, m_speed = 2f;
    public Transform m_eye;
    public EffectList m_deathEffects = new EffectList();

    protected ZNetView m_nview;
    int m_level = 1;
    float m_maxHealth, m_hp;
    bool m_dead;
    Vector3 m_lastPos, m_velocity;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        SetupMaxHealth();
        m_hp = m_maxHealth;
        m_lastPos = transform.position;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (Time.deltaTime > 0) m_velocity = (transform.position - m_lastPos) / Time.deltaTime;
        m_lastPos = transform.position;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // max health is the prefab's health times the level
    void SetupMaxHealth()
    {
        m_maxHealth = m_health * m_level;
        if (m_hp > m_maxHealth) m_hp = m_maxHealth;
    }

    public void SetLevel(int level)
    {
        m_level = Math.Max(1, level);
        SetupMaxHealth();
        m_hp = m_maxHealth;
    }

    public int GetLevel() => m_level;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_dead;
    public Vector3 GetVelocity() => m_velocity;
    public Vector3 GetCenterPoint()
    {
        var cap = GetComponent<CapsuleCollider>();
        return transform.position + Vector3.up * (cap ? cap.height * 0.5f : 1f);
    }
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public virtual Vector3 GetLookDir() => transform.forward;

    // health drops by the hit's total; at zero the death effects play, drops fall and it is removed
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || this is Player p && p.m_godMode) return;
        m_hp -= hit.GetTotalDamage();
        if (m_hp > 0) return;
        m_hp = 0;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void OnDeath()
    {
        var ch = GetComponent<Character>();
        foreach (var d in m_drops.Where(d => d.m_prefab))
        {
            if (Game.Rng.NextDouble() > d.m_chance) continue;
            int n = Game.Rng.Next(d.m_amountMin, d.m_amountMax + 1) * (d.m_levelMultiplier ? ch.GetLevel() : 1);
            if (n > 0) Game.Drop(d.m_prefab, transform.position + Vector3.up * 0.5f, n);
        }
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    protected Inventory m_inventory = new Inventory();
    protected readonly SEMan m_seman = new SEMan();
    protected ItemDrop.ItemData m_rightItem;
    protected float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        foreach (var p in m_defaultItems.Where(p => p)) m_inventory.AddItem(p, 1);
        var weapon = m_inventory.GetAllItems().FirstOrDefault();
        if (weapon != null) EquipItem(weapon);
    }

    protected override void Update()
    {
        base.Update();
        if (m_attackTimer > 0) m_attackTimer -= Time.deltaTime;
    }

    public Inventory GetInventory() => m_inventory;
    public SEMan GetSEMan() => m_seman;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public bool InAttack() => m_attackTimer > 0;

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        var t = item.m_shared.m_itemType;
        bool weapon = t != ItemDrop.ItemData.ItemType.Trinket && t != ItemDrop.ItemData.ItemType.Utility;
        if (weapon && m_rightItem != null) m_rightItem.m_equipped = false;
        if (weapon) m_rightItem = item;
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        var w = GetCurrentWeapon();
        if (w == null || InAttack() || IsDead()) return false;
        var a = secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
        if (a == null || a.m_attackType == Attack.AttackType.None || !PayAttackCost(a)) return false;
        m_attackTimer = 0.5f;
        a.Fire(this, w, target);
        return true;
    }

    protected virtual bool PayAttackCost(Attack a) => true;

    // a consumable applies its effect and is used up; anything else is equipped
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect);
            inventory.RemoveOneItem(item);
            return true;
        }
        return EquipItem(item);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal bool m_godMode, m_noPlacementCost;
    float m_eitr, m_maxEitr, m_stamina = 100f, m_maxStamina = 100f;
    Vector3 m_lookDir = Vector3.forward;
    bool m_mouseLookForward;
    PieceTable m_buildPieces;

    public bool InIntro() => false;
    public override Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0) m_lookDir = dir.normalized; }
    public void SetMouseLookForward(bool forward = true) => m_mouseLookForward = forward;
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0, m_maxEitr);
    void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Math.Min(m_eitr, eitr); }
    public bool CanMove() => !InAttack() && !IsDead();
    public bool InMinorAction() => false;
    public bool IsTeleporting() => false;
    public bool IsOnGround() => !ZoneSystem.instance || transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position) + 0.5f;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (m_mouseLookForward) transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(m_lookDir, Vector3.up));
    }

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item.m_shared.m_buildPieces)
        {
            m_buildPieces = item.m_shared.m_buildPieces;
            m_buildPieces.UpdateAvailable();
        }
        return true;
    }

    protected override bool PayAttackCost(Attack a)
    {
        if (m_noPlacementCost) return true;
        if (m_stamina < a.m_attackStamina || m_eitr < a.m_attackEitr) return false;
        m_stamina -= a.m_attackStamina;
        m_eitr -= a.m_attackEitr;
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_alertRange = 9999f, m_hearRange = 9999f;
    public EffectList m_alertedEffects = new EffectList(), m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f, m_idleSoundChance = 0.5f;
    protected Character m_character;
    protected bool m_alerted, m_huntPlayer;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    protected void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects.Create(transform.position, transform.rotation);
        m_alerted = alert;
    }
}

// Targets the local player when it is within view (or when hunting), walks up to it and attacks
// with the first default item at its AI range and interval.
public class MonsterAI : BaseAI
{
    Character m_targetCreature;
    float m_attackCooldown;

    public Character GetTargetCreature() => m_targetCreature;

    void Update()
    {
        var player = Player.m_localPlayer;
        if (!m_targetCreature && player && !player.IsDead()
            && (m_huntPlayer || Vector3.Distance(player.transform.position, transform.position) <= m_viewRange))
        {
            m_targetCreature = player;
            SetAlerted(true);
        }
        if (!m_targetCreature || !(m_character is Humanoid h) || h.IsDead()) return;
        var weapon = h.GetCurrentWeapon();
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        var to = m_targetCreature.transform.position - transform.position;
        to.y = 0;
        if (to.magnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to);
        if (to.magnitude > range) { transform.position += to.normalized * Math.Min(to.magnitude - range, h.m_runSpeed * Time.deltaTime); return; }
        m_attackCooldown -= Time.deltaTime;
        if (m_attackCooldown > 0) return;
        if (h.StartAttack(m_targetCreature, false)) m_attackCooldown = weapon.m_shared.m_aiAttackInterval;
    }
}

// Flies with its velocity and gravity; on touching a character (or after its life) it hits,
// plays its hit effects and spawns what it spawns on hit.
public class Projectile : MonoBehaviour
{
    public GameObject m_visual, m_spawnOnHit;
    public float m_gravity, m_ttl = 4f, m_aoe;
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList();
    Character m_owner;
    Vector3 m_vel;
    HitData m_hit;

    public void Setup(Character owner, Vector3 velocity, HitData hit)
    {
        m_owner = owner; m_vel = velocity; m_hit = hit;
    }

    void Update()
    {
        m_ttl -= Time.deltaTime;
        m_vel += Vector3.down * (m_gravity * Time.deltaTime);
        var from = transform.position;
        transform.position += m_vel * Time.deltaTime;
        var ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(transform.position) : float.MinValue;
        // the whole way flown this frame counts, so a fast projectile cannot pass through
        var step = transform.position - from;
        var victim = Character.GetAllCharacters().FirstOrDefault(c => c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(),
            from + step * Mathf.Clamp01(Vector3.Dot(c.GetCenterPoint() - from, step) / Mathf.Max(1e-6f, step.sqrMagnitude))) < 1f);
        if (victim || transform.position.y <= ground || m_ttl <= 0) OnHit(victim);
    }

    void OnHit(Character victim)
    {
        var pos = transform.position;
        if (m_hit != null)
            foreach (var c in Character.GetAllCharacters().Where(c => c != m_owner && !c.IsDead()
                && (c == victim || m_aoe > 0 && Vector3.Distance(c.transform.position, pos) <= m_aoe)).ToList())
            {
                m_hit.m_point = pos;
                c.Damage(m_hit);
            }
        m_hitEffects.Create(pos, Quaternion.identity);
        if (m_spawnOnHit)
        {
            var s = Instantiate(m_spawnOnHit, pos, Quaternion.identity);
            s.GetComponent<Aoe>()?.Setup(m_owner);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

// A damage zone: after its activation delay it hits the characters within its radius every hit
// interval, until its life is over.
public class Aoe : MonoBehaviour
{
    public bool m_useAttackSettings = true, m_launchCharacters, m_attachToCaster, m_hitOwner, m_hitFriendly, m_hitEnemy = true;
    public bool m_hitSame, m_hitProps = true, m_hitTerrain, m_dodgeable, m_blockable;
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f, m_ttl = 4f, m_hitInterval = 1f, m_activationDelay, m_attackForce;
    public Vector2 m_launchForceMinMax;
    public int m_multiSpawnMin, m_multiSpawnMax;
    public float m_multiSpawnDistanceMin, m_multiSpawnDistanceMax, m_multiSpawnSpringDelayMax;
    public EffectList m_hitEffects = new EffectList(), m_initiateEffect = new EffectList();
    Character m_owner;
    float m_age, m_hitTimer;

    public void Setup(Character owner) => m_owner = owner;

    void Update()
    {
        m_age += Time.deltaTime;
        if (m_attachToCaster && m_owner) transform.position = m_owner.transform.position;
        if (m_age >= m_activationDelay && (m_hitTimer -= Time.deltaTime) <= 0)
        {
            m_hitTimer = m_hitInterval;
            foreach (var c in Character.GetAllCharacters().Where(c => !c.IsDead() && (m_hitOwner || c != m_owner)
                && Vector3.Distance(c.transform.position, transform.position) <= m_radius).ToList())
            {
                if (m_owner && !m_hitFriendly && c.m_faction == m_owner.m_faction) continue;
                var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized };
                hit.SetAttacker(m_owner);
                c.Damage(hit);
                m_hitEffects.Create(hit.m_point, Quaternion.identity);
            }
        }
        if (m_age >= m_ttl) ZNetScene.instance.Destroy(gameObject);
    }
}

// Fired like a projectile: releases its creatures or zones at the closest enemy or around the caster.
public class SpawnAbility : MonoBehaviour
{
    public enum TargetType { ClosestEnemy, RandomEnemy, Caster, Position, RandomPathfindablePosition }

    [Serializable]
    public class LevelUpSettings { public Skills.SkillType m_skill; public int m_skillLevel, m_setLevel, m_maxSpawns; }

    public GameObject[] m_spawnPrefab = new GameObject[0];
    public GameObject m_aoePrefab;
    public bool m_spawnOnAwake, m_snapToTerrain = true, m_setMaxInstancesFromWeaponLevel, m_alertSpawnedCreature = true;
    public bool m_passiveAggressive, m_spawnAtTarget;
    public int m_minToSpawn = 1, m_maxToSpawn = 1, m_maxSpawned = 3, m_getSolidHeightMargin = 1000;
    public float m_spawnRadius = 3f, m_spawnGroundOffset, m_spawnDelay, m_initialSpawnDelay, m_maxTargetRange = 40f;
    public float m_projectileVelocity, m_preSpawnDelay;
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public EffectList m_preSpawnEffects = new EffectList(), m_spawnEffects = new EffectList();
    public TargetType m_targetType;
    [SerializeField] int m_levelOverride;

    public void Setup(Character owner, Character target)
    {
        Vector3 center = owner.transform.position;
        if (m_spawnAtTarget)
        {
            var enemy = target ? target : Character.GetAllCharacters()
                .Where(c => c != owner && !c.IsDead() && c.m_faction != owner.m_faction
                    && Vector3.Distance(c.transform.position, owner.transform.position) <= m_maxTargetRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, owner.transform.position)).FirstOrDefault();
            if (enemy) center = enemy.transform.position;
        }
        int n = Game.Rng.Next(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < n; i++)
        {
            var prefab = m_spawnPrefab.Where(p => p).OrderBy(_ => Game.Rng.Next()).FirstOrDefault();
            if (!prefab) break;
            if (m_maxSpawned > 0 && Character.GetAllCharacters().Count(c => c.name == prefab.name + "(Clone)") >= m_maxSpawned) break;
            var pos = center + Game.RandomDir() * (float)(Game.Rng.NextDouble() * m_spawnRadius);
            if (m_snapToTerrain && ZoneSystem.instance) pos.y = ZoneSystem.instance.GetGroundHeight(pos) + m_spawnGroundOffset;
            m_preSpawnEffects.Create(pos, Quaternion.identity);
            var go = Instantiate(prefab, pos, Quaternion.identity);
            var ch = go.GetComponent<Character>();
            if (ch && m_levelOverride > 0) ch.SetLevel(m_levelOverride);
            if (ch && m_alertSpawnedCreature) go.GetComponent<MonsterAI>()?.SetHuntPlayer(true);
            go.GetComponent<Aoe>()?.Setup(owner);
            if (m_aoePrefab) Instantiate(m_aoePrefab, pos, Quaternion.identity).GetComponent<Aoe>()?.Setup(owner);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
