/*
 * Loads the game's definitions from JSON into static lists and a model dictionary that other code
 * reads. Load takes creatures.json from the plugin's directory when present, else the embedded
 * resource. It deserializes that text into a DefFile and assigns each list from it, then loads
 * models.json through Read the same way. The lists start empty, so Load has to run before they
 * hold any data.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace WC3Creatures
{
    public static class Defs
    {
        public static List<CreatureDef> All = new List<CreatureDef>();
        public static List<BuildingDef> Buildings = new List<BuildingDef>();
        public static List<WeaponDef> Weapons = new List<WeaponDef>();
        public static List<LairDef> Lairs = new List<LairDef>();
        public static List<TrinketDef> Trinkets = new List<TrinketDef>();
        public static List<SpellDef> Spells = new List<SpellDef>();
        public static List<ConsumableDef> Consumables = new List<ConsumableDef>();
        public static List<StaffDef> Staffs = new List<StaffDef>();
        public static List<MaterialDef> Materials = new List<MaterialDef>();
        public static Dictionary<string, ModelInfo> Models = new Dictionary<string, ModelInfo>();

        /// <summary>
        /// Looks beside the assembly first, then in the manifest resources, and returns null when
        /// neither has the name, so callers must check for null.
        /// </summary>
        private static string Read(string name)
        {
            var ext = Path.Combine(Path.GetDirectoryName(typeof(Defs).Assembly.Location), name);
            if (File.Exists(ext)) return File.ReadAllText(ext);
            using (var s = typeof(Defs).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (var r = new StreamReader(s))
                {
                    return r.ReadToEnd();
                }
            }
        }

        // Load creatures.json: prefer a file next to the plugin,
        // else the embedded default.
        public static string Load()
        {
            string json = null;
            string src;
            var ext = Path.Combine(Path.GetDirectoryName(typeof(Defs).Assembly.Location), "creatures.json");
            if (File.Exists(ext))
            {
                json = File.ReadAllText(ext);
                src = ext;
            }
            else
            {
                using (var s = typeof(Defs).Assembly.GetManifestResourceStream("creatures.json"))
                using (var r = new StreamReader(s))
                {
                    json = r.ReadToEnd();
                }
                // For embedded data the returned source is the word "embedded", not a path, so the
                // caller can still tell where the data came from.
                src = "embedded";
            }
            // Lists in the data replace the defaults (a Cost given in the data is the whole cost).
            var def = JsonConvert.DeserializeObject<DefFile>(json, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            // All is assigned exactly as deserialized, while the sections below fall back to empty
            // lists when the JSON leaves them out.
            All = def.creatures;
            Buildings = def.buildings ?? new List<BuildingDef>();
            Weapons = def.weapons ?? new List<WeaponDef>();
            Lairs = def.lairs ?? new List<LairDef>();
            Trinkets = def.trinkets ?? new List<TrinketDef>();
            Spells = def.spells ?? new List<SpellDef>();
            Consumables = def.consumables ?? new List<ConsumableDef>();
            Staffs = def.staffs ?? new List<StaffDef>();
            Materials = def.materials ?? new List<MaterialDef>();
            // When models.json is found in neither place, Models keeps whatever it held before,
            // for example from an earlier Load.
            var mj = Read("models.json");
            if (mj != null)
                Models = JsonConvert.DeserializeObject<Dictionary<string, ModelInfo>>(mj);
            return src;
        }
    }
}
