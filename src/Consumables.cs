/*
 * Creates a craftable consumable by cloning a base item. Only recipe ingredients whose prefabs
 * exist are kept, and the base status effect can be replaced with a new SE_Stats built from the
 * definition's numbers. The status effect is registered before it is attached, and the item is
 * added after that. Localization keys reuse the lowercased id from the tokens set on the item and
 * the effect.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace WC3Creatures
{
    /// <summary>
    /// Multipliers default to 1 and additive fields to 0. An entry that sets only Id, Name and
    /// Recipe therefore gets a 60-second effect with no stat change.
    /// </summary>
    public class ConsumableDef
    {
        public string Id;
        public string Icon;
        public string Name, NameRu, Description, DescriptionRu;
        public string Base = "MeadHealthMinor";
        public string Station = "piece_cauldron";
        public int StationLevel = 1;
        public int Amount = 1;              // units crafted per recipe
        public List<DropDef> Recipe = new List<DropDef>();
        public bool KeepBaseEffect;         // true leaves the base status effect in place

        public float Duration = 60f;
        public float HealthRegen = 1f;
        public float StaminaRegen = 1f;
        public float EitrRegen = 1f;
        public float Speed;                 // additive speed fraction
        public float RunStaminaDrain;
        public float CarryWeight;
        public float PhysicalDamage;        // percent damage modifiers (additive fractions)
        public float FireDamage, FrostDamage, LightningDamage, PoisonDamage, SpiritDamage;
        public Dictionary<string, string> Resist = new Dictionary<string, string>();  // Frost: VeryResistant
    }

    public static class Consumables
    {
        public static void Add(ConsumableDef c)
        {
            // Without the base prefab nothing can be cloned, so the entry is logged and skipped.
            if (!PrefabManager.Instance.GetPrefab(c.Base))
            { Plugin.Log.LogError(c.Id + ": base " + c.Base + " not found"); return; }

            string loc = c.Id.ToLowerInvariant();
            // A recipe ingredient missing from this build would fail the whole piece.
            var reqs = c.Recipe.Where(r => PrefabManager.Instance.GetPrefab(r.Item) != null)
                .Select(r => new RequirementConfig(r.Item, r.Min, 0, false)).ToArray();
            // Amount is clamped to at least 1, so a value of 0 or less still yields one unit per
            // craft.
            var item = new CustomItem(c.Id, c.Base, new ItemConfig
            {
                Name = "$item_" + loc,
                Description = "$item_" + loc + "_desc",
                Amount = Mathf.Max(1, c.Amount),
                CraftingStation = c.Station,
                MinStationLevel = c.StationLevel,
                Requirements = reqs
            });

            var shared = item.ItemDrop.m_itemData.m_shared;
            var sprite = Icons.Get(c.Icon);
            // The base item's icons stay when no sprite is found for Icon.
            if (sprite) shared.m_icons = new[] { sprite };

            if (!c.KeepBaseEffect)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "SE_" + c.Id;
                se.m_name = "$item_" + loc;
                se.m_tooltip = "$item_" + loc + "_desc";
                se.m_icon = sprite;
                se.m_ttl = c.Duration;
                se.m_speedModifier = c.Speed;
                se.m_runStaminaDrainModifier = c.RunStaminaDrain;
                se.m_healthRegenMultiplier = c.HealthRegen;
                se.m_staminaRegenMultiplier = c.StaminaRegen;
                se.m_eitrRegenMultiplier = c.EitrRegen;
                se.m_addMaxCarryWeight = c.CarryWeight;
                // The physical bonus applies equally to blunt, slash and pierce: 0.1 raises all
                // three by the same fraction.
                se.m_percentigeDamageModifiers = new HitData.DamageTypes
                {
                    m_blunt = c.PhysicalDamage, m_slash = c.PhysicalDamage, m_pierce = c.PhysicalDamage,
                    m_fire = c.FireDamage, m_frost = c.FrostDamage, m_lightning = c.LightningDamage,
                    m_poison = c.PoisonDamage, m_spirit = c.SpiritDamage
                };
                // Resist keys must be DamageType names and values DamageModifier names, matched
                // case-insensitively. Enum.Parse throws on any other name, which aborts this Add.
                se.m_mods = c.Resist.Select(kv => new HitData.DamageModPair
                {
                    m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), kv.Key, true),
                    m_modifier = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), kv.Value, true)
                }).ToList();
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                shared.m_consumeStatusEffect = se;
            }

            ItemManager.Instance.AddItem(item);
            Loc.Add(
                new Dictionary<string, string> { { "item_" + loc, c.Name }, { "item_" + loc + "_desc", c.Description ?? "" } },
                new Dictionary<string, string> { { "item_" + loc, c.NameRu ?? c.Name }, { "item_" + loc + "_desc", c.DescriptionRu ?? c.Description ?? "" } });
            // The logged count is taken after filtering, so it is lower than Recipe.Count when
            // ingredients were dropped.
            Plugin.Log.LogInfo($"added consumable {c.Id} ({reqs.Length} reqs)");
        }
    }
}
