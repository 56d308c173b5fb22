/*
 * Builds and caches the game objects that staff spells fire, choosing the build from the spell
 * definition's Kind. Get is the entry point. "missile" yields a cloned fireball projectile that
 * may drop a follow-up damage zone on impact, and "self" yields a damage zone on its own. "target"
 * wraps a damage zone in a spawner aimed at the closest enemy, and "summon" wraps a creature in a
 * spawner. ApplyToAttack then points an item's attack at the built object. Prefabs are made on
 * first request and reused through the Built cache and the prefab manager's lookup by name.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace WC3Creatures
{
    /// <summary>
    /// Projectile, impact AoE and spawner assembly on top of the engine's Aoe/Projectile/SpawnAbility.
    /// </summary>
    public static class Spells
    {
        /// <summary>
        /// Results by spell id. Null is stored too, for undefined ids and unknown kinds, so a
        /// failed build is logged once and is not retried.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Built = new();
        /// <summary>
        /// Inactive parent for spawner copies: objects instantiated under it stay inactive in the
        /// hierarchy, so their Awake is not invoked there, and it survives scene loads.
        /// </summary>
        private static GameObject _holder;

        /// <summary>
        /// Linear search over the loaded definitions; returns null when no id matches and the first
        /// entry when ids repeat.
        /// </summary>
        public static SpellDef Def(string id) => Defs.Spells.FirstOrDefault(s => s.Id == id);

        private static Transform Holder()
        {
            // Created lazily; the Unity null check also recreates it if the object was destroyed.
            if (!_holder) { _holder = new GameObject("WC3SpellPrefabs"); _holder.SetActive(false); Object.DontDestroyOnLoad(_holder); }
            return _holder.transform;
        }

        /// <summary>
        /// Reads the attack projectile of a stock item; returns null when that item prefab is not
        /// registered.
        /// </summary>
        private static GameObject AttackProjectileOf(string item)
            => PrefabManager.Instance.GetPrefab(item)?.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;

        private static void Strip(GameObject go)
        {
            // Children are copied into a list first, because destroying them while walking the
            // transform would change the collection being enumerated.
            foreach (var child in go.transform.Cast<Transform>().ToList()) Object.DestroyImmediate(child.gameObject);
        }

        /// <summary>
        /// Null or destroyed prefabs are filtered out, so passing a single null gives an empty
        /// effect list rather than an entry with no prefab.
        /// </summary>
        private static EffectList Effects(params GameObject[] prefabs) => new()
        {
            m_effectPrefabs = prefabs.Where(p => p).Select(p => new EffectList.EffectData { m_prefab = p, m_enabled = true }).ToArray()
        };

        public static GameObject Get(string id)
        {
            // A cache hit returns the stored value even when it is null.
            if (Built.TryGetValue(id, out var cached)) return cached;
            var def = Def(id);
            if (def == null) { Plugin.Log.LogError($"spell {id} not defined"); return Built[id] = null; }
            // "self" and "target" both ask for the same "<id>_aoe" name, and AoePrefab returns an
            // existing prefab of that name, so the zone is built once per spell. Unknown kinds
            // yield null, which is cached and logged as FAILED.
            GameObject built = def.Kind switch
            {
                "missile" => Missile(def),
                "self" => AoePrefab(def, def.Id + "_aoe"),
                "target" => Spawner(def, AoePrefab(def, def.Id + "_aoe")),
                "summon" => Spawner(def, null),
                _ => null,
            };
            Built[id] = built;
            Plugin.Log.LogInfo($"spell {id}: {def.Kind} -> {(built ? built.name : "FAILED")}");
            return built;
        }

        /// <summary>moving fireball-kind projectile cloned from the GoblinShaman's fireball, with its own visual,
        /// hit effects and an optional follow-up AoE spawned on hit</summary>
        private static GameObject Missile(SpellDef d)
        {
            // The clone keeps the template's Projectile component; only its children are replaced
            // below.
            var clone = PrefabManager.Instance.CreateClonedPrefab(d.Id + "_proj", "GoblinShaman_projectile_fireball");
            Strip(clone);
            // The visual loops so it plays for the whole flight.
            var visual = Object.Instantiate(Fx.Prefab(d.Fx, d.FxScale, loop: true, sound: true), clone.transform, false);
            visual.name = "visual";
            var proj = clone.GetComponent<Projectile>();
            proj.m_visual = visual;
            proj.m_gravity = d.Gravity;
            // The projectile expires after five seconds if nothing is hit.
            proj.m_ttl = 5f;
            proj.m_aoe = d.Radius;
            var hitFx = d.HitFx != null ? Fx.Prefab(d.HitFx, d.HitScale, loop: false, sound: true) : null;
            proj.m_hitEffects = Effects(hitFx);
            proj.m_hitWaterEffects = Effects(hitFx);
            // A Then id with no definition leaves the projectile without a follow-up zone instead
            // of failing the build.
            var then = d.Then != null ? Def(d.Then) : null;
            proj.m_spawnOnHit = then != null ? AoePrefab(then, then.Id + "_aoe") : null;
            return clone;
        }

        /// <summary>self-contained AoE damage zone as a plain prefab</summary>
        private static GameObject AoePrefab(SpellDef d, string name)
        {
            // The first definition to claim a name wins: later calls with that name get the
            // earlier prefab unchanged, whatever their SpellDef holds.
            var existing = PrefabManager.Instance.GetPrefab(name);
            if (existing) return existing;
            var clone = PrefabManager.Instance.CreateClonedPrefab(name, "charred_fireball_aoe");
            Strip(clone);
            if (d.Fx != null)
            {
                // When the zone follows the caster its visual loops, so it lasts as long as the
                // zone that carries it.
                var visual = Object.Instantiate(Fx.Prefab(d.Fx, d.FxScale, loop: d.FollowCaster, sound: true), clone.transform, false);
                visual.name = "visual";
            }
            var aoe = clone.GetComponent<Aoe>();
            aoe.m_useAttackSettings = false;
            aoe.m_damage = d.Damage;
            aoe.m_radius = d.Radius;
            // Lifetime is clamped to at least 0.2 seconds, so a Ttl of 0 gives 0.2.
            aoe.m_ttl = Mathf.Max(d.Ttl, 0.2f);
            aoe.m_hitInterval = d.HitInterval;
            aoe.m_activationDelay = d.Delay;
            aoe.m_attackForce = d.Force;
            aoe.m_launchCharacters = d.Launch;
            aoe.m_launchForceMinMax = new Vector2(8f, 12f);
            aoe.m_attachToCaster = d.FollowCaster;
            // Hits enemies only: not the caster, its friends, its own kind, props or terrain.
            aoe.m_hitOwner = false; aoe.m_hitFriendly = false; aoe.m_hitEnemy = true; aoe.m_hitSame = false;
            aoe.m_hitProps = false; aoe.m_hitTerrain = false;
            aoe.m_dodgeable = true; aoe.m_blockable = true;
            aoe.m_multiSpawnMin = d.MultiMin;
            aoe.m_multiSpawnMax = d.MultiMax;
            // Extra copies land between 40% and 100% of MultiDistance away; MultiDistance 5 gives
            // 2 to 5 metres.
            aoe.m_multiSpawnDistanceMin = d.MultiDistance * 0.4f;
            aoe.m_multiSpawnDistanceMax = d.MultiDistance;
            aoe.m_multiSpawnSpringDelayMax = d.MultiDelay;
            aoe.m_hitEffects = Effects(d.HitFx != null ? Fx.Prefab(d.HitFx, d.HitScale, loop: false, sound: true) : null);
            aoe.m_initiateEffect = new EffectList();
            var col = clone.GetComponent<SphereCollider>();
            // The collider is resized to the damage radius only when the template has one.
            if (col) col.radius = d.Radius;
            return clone;
        }

        /// <summary>SpawnAbility-based spawner: "target" (the aoe appears at the target)
        /// or "summon" (creatures released around the caster or onto the target)</summary>
        private static GameObject Spawner(SpellDef d, GameObject aoe)
        {
            // Summons released around the caster start from the StaffSkeleton's spawner. Targeted
            // summons and "target" spells start from the GoblinKing_Meteors spawner.
            var src = AttackProjectileOf(d.Kind == "summon" && !d.AtTarget ? "StaffSkeleton" : "GoblinKing_Meteors");
            if (!src) { Plugin.Log.LogError($"{d.Id}: vanilla SpawnAbility source missing"); return null; }
            // Instantiated under the inactive holder rather than cloned through the prefab
            // manager, so the copy stays inactive under that parent.
            var spawnerObj = Object.Instantiate(src, Holder(), false);
            spawnerObj.name = d.Id + "_spawn";
            var sa = spawnerObj.GetComponent<SpawnAbility>();
            sa.m_spawnOnAwake = false;
            // A Count below 1 still spawns one.
            sa.m_minToSpawn = sa.m_maxToSpawn = Mathf.Max(1, d.Count);
            // A single spawn lands on the spot, while several spread over at least 2 metres. For
            // example, Count 3 with MultiDistance 1 gives radius 2 and 0.25 s between spawns.
            sa.m_spawnRadius = d.Count > 1 ? Mathf.Max(2f, d.MultiDistance) : 0f;
            sa.m_snapToTerrain = true;
            sa.m_spawnGroundOffset = 0.1f;
            sa.m_getSolidHeightMargin = 1000;
            sa.m_spawnDelay = d.Count > 1 ? 0.25f : 0f;
            sa.m_initialSpawnDelay = 0f;
            sa.m_maxTargetRange = 40f;
            sa.m_projectileVelocity = 0f;
            sa.m_levelUpSettings = new List<SpawnAbility.LevelUpSettings>();
            sa.m_setMaxInstancesFromWeaponLevel = false;
            if (d.Kind == "summon")
            {
                // The mod's own creatures take precedence over a game prefab of the same name.
                var creature = Plugin.Creatures.TryGetValue(d.Creature, out var mine) ? mine : PrefabManager.Instance.GetPrefab(d.Creature);
                sa.m_spawnPrefab = new[] { creature };
                // Targeted summons allow twice the count alive, so Count 2 allows 4; summons
                // around the caster allow exactly the count.
                sa.m_maxSpawned = d.AtTarget ? Mathf.Max(1, d.Count) * 2 : Mathf.Max(1, d.Count);
                sa.m_preSpawnDelay = d.SpawnDelay;
                sa.m_preSpawnEffects = Effects(d.Fx != null ? Fx.Prefab(d.Fx, d.FxScale, loop: false, sound: true) : null);
                sa.m_spawnEffects = new EffectList();
                // The impact zone comes from a fresh definition that copies only radius, force,
                // launch and the damage-type values. It gets a 0.5 s life and no visual or hit
                // effect, and the "_impact" name keeps it apart from the spell's "_aoe" prefab.
                sa.m_aoePrefab = d.Radius > 0 ? AoePrefab(new SpellDef { Id = d.Id, Radius = d.Radius, Ttl = 0.5f, HitInterval = 1f,
                    Force = d.Force, Launch = d.Launch, Blunt = d.Blunt, Fire = d.Fire, Frost = d.Frost, Spirit = d.Spirit,
                    Lightning = d.Lightning, Slash = d.Slash, Pierce = d.Pierce, Poison = d.Poison }, d.Id + "_impact") : null;
                sa.m_alertSpawnedCreature = true;
                sa.m_passiveAggressive = false;
                if (d.AtTarget) { sa.m_spawnAtTarget = true; sa.m_targetType = SpawnAbility.TargetType.ClosestEnemy; }
                // Level is written by reflection through Harmony's Traverse.
                Traverse.Create(sa).Field("m_levelOverride").SetValue(d.Level);
            }
            else // target
            {
                // The spawner places the damage zone itself, so the creature-related settings and
                // effects stay empty.
                sa.m_spawnPrefab = new[] { aoe };
                sa.m_maxSpawned = 0;
                sa.m_preSpawnDelay = 0f;
                sa.m_preSpawnEffects = new EffectList();
                sa.m_spawnEffects = new EffectList();
                sa.m_aoePrefab = null;
                sa.m_spawnAtTarget = true;
                sa.m_targetType = SpawnAbility.TargetType.ClosestEnemy;
                sa.m_alertSpawnedCreature = false;
            }
            return spawnerObj;
        }

        /// <summary>
        /// Overwrites the attack on shared item data so it fires the built spell object. Only
        /// missiles get a speed, a projectile count of max(1, Count) and the spell's damage on the
        /// item. Other kinds fire one stationary object and clear item damage, because their damage
        /// is set on the zone in AoePrefab. Origin joint and facing are reset here; Staffs.Add puts
        /// the base item's values back afterwards.
        /// </summary>
        public static void ApplyToAttack(SpellDef d, ItemDrop.ItemData.SharedData sh)
        {
            var attack = sh.m_attack;
            attack.m_attackType = Attack.AttackType.Projectile;
            // Get returns null when the spell failed to build.
            attack.m_attackProjectile = Get(d.Id);
            attack.m_projectileVel = d.Kind == "missile" ? d.Speed : 0f;
            attack.m_projectileVelMin = attack.m_projectileVel;
            attack.m_projectiles = d.Kind == "missile" ? Mathf.Max(1, d.Count) : 1;
            attack.m_projectileAccuracy = d.Spread;
            attack.m_projectileAccuracyMin = d.Spread;
            attack.m_attackOriginJoint = "";
            attack.m_useCharacterFacing = true;
            attack.m_launchAngle = 0f;
            sh.m_damages = d.Kind == "missile" ? d.Damage : new HitData.DamageTypes();
            sh.m_attackForce = d.Force;
        }
    }
}
