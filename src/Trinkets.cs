/*
 * Registers equippable trinkets, each a clone of a base item with a recipe and a stats status
 * effect built from its definition, applied while equipped. The effect is registered with Jotunn
 * before being attached to the item, and it reuses the item's name and description tokens as its
 * name and tooltip.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WC3Creatures
{
    public class TrinketDef
    {
        public string Id, Icon, Name, NameRu, Description, DescriptionRu;
        public string Base = "BeltStrength";
        public string Station = "piece_workbench"; public int StationLevel = 1;
        public float Speed;
        public float RunStaminaDrain; public float CarryWeight;
        /// <summary>
        /// Multipliers default to 1, which leaves regeneration unchanged.
        /// </summary>
        public float HealthRegen = 1f, StaminaRegen = 1f, EitrRegen = 1f;
        /// <summary>
        /// PhysicalDamage applies to blunt, slash and pierce alike.
        /// </summary>
        public float PhysicalDamage, FireDamage, FrostDamage, LightningDamage, PoisonDamage, SpiritDamage;
        /// <summary>
        /// Keys are damage type names and values are damage modifier names, both matched
        /// case-insensitively.
        /// </summary>
        public Dictionary<string, string> Resist = new();
        public List<DropDef> Recipe = new();
    }

    public static class Trinkets
    {
        public static void Add(TrinketDef t)
        {
            // A missing base stops registration here with an error.
            if (!PrefabManager.Instance.GetPrefab(t.Base)) { Plugin.Log.LogError($"{t.Id}: base {t.Base} not found"); return; }

            var reqs = new List<RequirementConfig>();
            foreach (var r in t.Recipe)
                if (!PrefabManager.Instance.GetPrefab(r.Item)) Plugin.Log.LogWarning($"{t.Id}: recipe item {r.Item} not found, skipped");
                else reqs.Add(new RequirementConfig(r.Item, r.Min, 0, false));

            var loc = t.Id.ToLowerInvariant();
            var item = new CustomItem(t.Id, t.Base, new ItemConfig
            {
                Name = "$item_" + loc,
                Description = "$item_" + loc + "_desc",
                CraftingStation = t.Station,
                MinStationLevel = t.StationLevel,
                Requirements = reqs.ToArray()
            });
            var sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_maxQuality = 1;
            var icon = Icons.Get(t.Icon);
            if (icon) sh.m_icons = new[] { icon };

            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_" + t.Id;
            se.m_name = "$item_" + loc;
            se.m_tooltip = "$item_" + loc + "_desc";
            se.m_icon = icon;
            se.m_speedModifier = t.Speed;
            se.m_runStaminaDrainModifier = t.RunStaminaDrain;
            se.m_healthRegenMultiplier = t.HealthRegen;
            se.m_staminaRegenMultiplier = t.StaminaRegen;
            se.m_eitrRegenMultiplier = t.EitrRegen;
            se.m_addMaxCarryWeight = t.CarryWeight;
            // Chop and pickaxe damage are left unmodified.
            se.m_percentigeDamageModifiers = new HitData.DamageTypes
            {
                m_blunt = t.PhysicalDamage, m_slash = t.PhysicalDamage, m_pierce = t.PhysicalDamage, m_chop = 0, m_pickaxe = 0,
                m_fire = t.FireDamage, m_frost = t.FrostDamage, m_lightning = t.LightningDamage, m_poison = t.PoisonDamage, m_spirit = t.SpiritDamage
            };
            // An unknown name makes Enum.Parse throw. ToList runs the parse here, so the exception
            // leaves Add before the effect or the item is registered.
            se.m_mods = t.Resist.Select(kv => new HitData.DamageModPair
            {
                m_type = (HitData.DamageType)System.Enum.Parse(typeof(HitData.DamageType), kv.Key, true),
                m_modifier = (HitData.DamageModifier)System.Enum.Parse(typeof(HitData.DamageModifier), kv.Value, true)
            }).ToList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            sh.m_equipStatusEffect = se;

            ItemManager.Instance.AddItem(item);
            // The Russian name falls back to English; descriptions fall back to English, then to
            // an empty string.
            Loc.Add(new Dictionary<string, string> { ["item_" + loc] = t.Name, ["item_" + loc + "_desc"] = t.Description ?? "" },
                    new Dictionary<string, string> { ["item_" + loc] = t.NameRu ?? t.Name, ["item_" + loc + "_desc"] = t.DescriptionRu ?? t.Description ?? "" });
            Plugin.Log.LogInfo($"added trinket {t.Id} ({t.Station} {t.StationLevel}, {reqs.Count} reqs)");
        }
    }
}
