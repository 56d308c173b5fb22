/*
 * Holds one spell's settings as plain public fields with defaults, for example a single missile at
 * speed 25 lasting one second. Damage packs the eight damage fields into the game's damage
 * structure.
 */
using HarmonyLib;
using UnityEngine;

namespace WC3Creatures
{
    public class SpellDef
    {
        public string Id;
        public string Fx;
        public string HitFx;
        public string Kind = "missile";
        public float FxScale = 2;
        public float HitScale = 2;
        public float Gravity;
        public float Speed = 25;
        public float Spread = 2;
        public int Count = 1;
        public float Blunt, Slash, Pierce, Fire, Frost, Poison, Lightning, Spirit;
        public float Force;
        public float Radius;
        public float Ttl = 1;
        public float HitInterval = 1;
        public float Delay;
        public bool Launch;
        public float MultiDistance = 3;
        public float MultiDelay = 1;
        public int MultiMin, MultiMax;
        public bool FollowCaster;
        public int Level = 1;
        public float SpawnDelay = 2;
        public string Creature, Then;
        public bool AtTarget = true;

        /// <summary>
        /// Each access builds a new DamageTypes, so changing the result leaves these fields
        /// unchanged.
        /// </summary>
        public HitData.DamageTypes Damage => new HitData.DamageTypes
        {
            m_blunt = Blunt, m_slash = Slash, m_pierce = Pierce,
            m_fire = Fire, m_frost = Frost, m_poison = Poison,
            m_lightning = Lightning, m_spirit = Spirit,
        };
    }
}
