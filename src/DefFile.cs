/*
 * Groups every definition kind, creatures through materials, into its own list, each initialized
 * empty so code reading an unfilled list sees no entries rather than null.
 */
using System.Collections.Generic;

namespace WC3Creatures
{
    public class DefFile
    {
        public List<CreatureDef> creatures = new List<CreatureDef>();
        public List<BuildingDef> buildings = new List<BuildingDef>();
        public List<WeaponDef> weapons = new List<WeaponDef>();
        public List<LairDef> lairs = new List<LairDef>();
        public List<TrinketDef> trinkets = new List<TrinketDef>();
        public List<SpellDef> spells = new List<SpellDef>();
        public List<ConsumableDef> consumables = new List<ConsumableDef>();
        public List<StaffDef> staffs = new List<StaffDef>();
        public List<MaterialDef> materials = new List<MaterialDef>();
    }
}
