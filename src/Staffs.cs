/*
 * Registers craftable staves and material items with Jotunn from definition objects, and turns a
 * creature model into a posed static figurine on an item. Add builds the staff's spell through
 * Spells, clones the base staff and rewrites its attack, per-level damage and icon. It can also
 * swap in a bundle mesh, then it registers the item and its English and Russian texts. Config and
 * Texts share the "$item_<lowercase id>" token scheme, so item names and localization entries
 * match.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WC3Creatures
{
    public class StaffDef
    {
        public string Id, Spell, Icon, Name, NameRu, Description, DescriptionRu;
        /// <summary>
        /// Key of the replacement mesh; null keeps the base staff's model.
        /// </summary>
        public string Model;          // bundle prefab key (wc3w_<Model>)
        /// <summary>
        /// Casting costs copied onto the attack; HealthPct is a health percentage.
        /// </summary>
        public float Eitr, Stamina, HealthPct;
        public string Base = "StaffFireball";
        /// <summary>
        /// Any Skill other than "BloodMagic" becomes ElementalMagic.
        /// </summary>
        public string Station = "piece_workbench", Skill = "ElementalMagic";
        public int StationLevel = 1;
        /// <summary>
        /// Length factor passed to Weapons.Reskin with the model.
        /// </summary>
        public float LengthMul = 1f;
        public List<DropDef> Recipe = new();
    }

    public class MaterialDef
    {
        public string Id, Icon, Name, NameRu, Description, DescriptionRu;
        public string Base = "Thunderstone";
    }

    public static class Staffs
    {
        /// <summary>
        /// Recipe entries whose item prefab is not registered are dropped with a warning, so the
        /// item still registers with fewer requirements. The station is set whenever the definition
        /// lists recipe entries, even if all of them were dropped.
        /// </summary>
        private static ItemConfig Config(string id, string station, int level, List<DropDef> recipe, string who)
        {
            var reqs = new List<RequirementConfig>();
            foreach (var r in recipe)
                if (!PrefabManager.Instance.GetPrefab(r.Item)) Plugin.Log.LogWarning($"{who}: recipe item {r.Item} not found, skipped");
                else reqs.Add(new RequirementConfig(r.Item, r.Min, r.UpgradeCost, false));
            var loc = id.ToLowerInvariant();
            return new ItemConfig
            {
                Name = "$item_" + loc,
                Description = "$item_" + loc + "_desc",
                CraftingStation = recipe.Count > 0 ? station : null,
                MinStationLevel = level,
                Requirements = reqs.ToArray()
            };
        }

        /// <summary>
        /// The Russian name falls back to English; descriptions fall back from Russian to English
        /// to an empty string.
        /// </summary>
        private static void Texts(string id, string en, string ru, string den, string dru)
        {
            var loc = id.ToLowerInvariant();
            Loc.Add(new Dictionary<string, string> { ["item_" + loc] = en, ["item_" + loc + "_desc"] = den ?? "" },
                    new Dictionary<string, string> { ["item_" + loc] = ru ?? en, ["item_" + loc + "_desc"] = dru ?? den ?? "" });
        }

        /// <summary>
        /// Materials get no recipe; they keep the base item's model, with a new icon, a stack of 20
        /// and teleporting allowed.
        /// </summary>
        public static void AddMaterial(MaterialDef m)
        {
            var item = new CustomItem(m.Id, m.Base, new ItemConfig { Name = "$item_" + m.Id.ToLowerInvariant(), Description = "$item_" + m.Id.ToLowerInvariant() + "_desc" });
            var sh = item.ItemDrop.m_itemData.m_shared;
            var icon = Icons.Get(m.Icon);
            // The icon is replaced only when found, so a missing icon keeps the base item's.
            if (icon) sh.m_icons = new[] { icon };
            sh.m_maxStackSize = 20;
            sh.m_teleportable = true;
            ItemManager.Instance.AddItem(item);
            Texts(m.Id, m.Name, m.NameRu, m.Description, m.DescriptionRu);
        }

        public static void Add(StaffDef s)
        {
            // Calling Get here builds the spell prefab now. A staff whose spell is undefined or
            // fails to build is skipped before any item is created.
            var spell = Spells.Def(s.Spell);
            if (spell == null || !Spells.Get(s.Spell))
            {
                Plugin.Log.LogError($"{s.Id}: spell {s.Spell} unavailable");
                return;
            }
            var item = new CustomItem(s.Id, s.Base, Config(s.Id, s.Station, s.StationLevel, s.Recipe, s.Id));
            var sh = item.ItemDrop.m_itemData.m_shared;
            // ApplyToAttack resets the origin joint and facing, so the base staff's values are
            // saved here and put back after it.
            var origin = sh.m_attack.m_attackOriginJoint;
            var facing = sh.m_attack.m_useCharacterFacing;
            Spells.ApplyToAttack(spell, sh);
            sh.m_attack.m_attackOriginJoint = origin;
            sh.m_attack.m_useCharacterFacing = facing;
            sh.m_attack.m_attackEitr = s.Eitr;
            sh.m_attack.m_attackStamina = s.Stamina;
            sh.m_attack.m_attackHealthPercentage = s.HealthPct;
            sh.m_skillType = s.Skill == "BloodMagic" ? Skills.SkillType.BloodMagic : Skills.SkillType.ElementalMagic;
            // Per-level damage is 12% of the spell's damage, e.g. 50 fire gives 6 fire per quality
            // level.
            sh.m_damagesPerLevel = new HitData.DamageTypes();
            sh.m_damagesPerLevel.Add(spell.Damage);
            sh.m_damagesPerLevel.Modify(0.12f);
            sh.m_maxQuality = 3;
            sh.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };

            var icon = Icons.Get(s.Icon);
            if (icon) sh.m_icons = new[] { icon };

            // model variant: the own WC3 mesh with the staff's existing gems/fx cleared
            var go = s.Model != null && Icons.Bundle ? Icons.Bundle.LoadAsset<GameObject>("wc3w_" + s.Model) : null;
            if (go)
            {
                var slots = Weapons.Reskin(item.ItemPrefab, go, s.LengthMul);
                // Particle systems on children are hidden while the root's own is kept, and all
                // lights are switched off, so the base staff's effects don't show on the new mesh.
                foreach (var ps in item.ItemPrefab.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.transform != item.ItemPrefab.transform))
                    ps.gameObject.SetActive(false);
                foreach (var light in item.ItemPrefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
                Plugin.Log.LogInfo($"{s.Id}: WC3 mesh {s.Model} in {slots} slots");
            }
            ItemManager.Instance.AddItem(item);
            Texts(s.Id, s.Name, s.NameRu, s.Description, s.DescriptionRu);
            Plugin.Log.LogInfo($"added staff {s.Id} ({s.Skill}, spell {s.Spell})");
        }

        /// <summary>grounded pose (still frame of the model's "Stand" clip, baked into static meshes,
        /// feet on the item root line) shown in place of the item prefab's own renderers</summary>
        public static void Figurine(GameObject itemPrefab, string model, float height)
        {
            // Returns quietly when the bundle or the "wc3_<model>" asset is missing, leaving the
            // item unchanged.
            var prefab = Icons.Bundle ? Icons.Bundle.LoadAsset<GameObject>("wc3_" + model) : null;
            if (!prefab) return;
            var inst = Object.Instantiate(prefab);
            var anim = inst.GetComponent<Animator>();
            // Takes the first clip whose name starts with "Stand"; if there is none, the meshes
            // are baked in the model's default pose.
            var clip = anim && anim.runtimeAnimatorController
                ? anim.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name.StartsWith("Stand"))
                : null;
            if (clip) clip.SampleAnimation(inst, 0.1f);

            var figurine = new GameObject("wc3_figurine");
            // Bounds build up in the instance's local space. first marks that nothing has been
            // added yet, since a default Bounds would wrongly include the origin.
            var bounds = new Bounds();
            var first = true;
            foreach (var smr in inst.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var baked = new Mesh();
                // Baking with scale applied snapshots the posed skinned mesh as a static mesh, so
                // the instance can be destroyed afterwards.
                smr.BakeMesh(baked, true);
                var cgo = new GameObject(smr.name);
                cgo.transform.SetParent(figurine.transform, false);
                // Each part keeps its position and rotation relative to the instance root.
                cgo.transform.localPosition = inst.transform.InverseTransformPoint(smr.transform.position);
                cgo.transform.localRotation = Quaternion.Inverse(inst.transform.rotation) * smr.transform.rotation;
                cgo.AddComponent<MeshFilter>().sharedMesh = baked;
                cgo.AddComponent<MeshRenderer>().sharedMaterials = smr.sharedMaterials;
                var b = baked.bounds;
                var center = cgo.transform.localPosition + cgo.transform.localRotation * b.center;
                var size = cgo.transform.localRotation * b.size;
                var bb = new Bounds(center, size);
                // Rotating the size vector can give negative components, so absolute values are
                // taken.
                bb.size = new Vector3(Mathf.Abs(bb.size.x), Mathf.Abs(bb.size.y), Mathf.Abs(bb.size.z));
                if (first) { bounds = bb; first = false; }
                else bounds.Encapsulate(bb);
            }
            Object.DestroyImmediate(inst);
            // A model without skinned meshes produces nothing and leaves the item prefab
            // untouched.
            if (first) { Object.DestroyImmediate(figurine); return; }

            // drop the item prefab's LOD groups and hide its own renderers so only the figurine shows
            foreach (var lod in itemPrefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
            // Runs before the figurine is parented, so only the item's existing renderers are
            // hidden.
            foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var attach = itemPrefab.transform.Find("attach");
            var root = new GameObject("wc3_figurine_root");
            // Hangs under the "attach" child when present, otherwise under the prefab root.
            root.transform.SetParent(attach ? attach : itemPrefab.transform, false);
            // A uniform scale fits the bounds' height to the requested height: height 0.5 over 2
            // units gives 0.25. The 0.01 floor avoids dividing by zero for a flat model.
            var hs = height / Mathf.Max(0.01f, bounds.size.y);
            figurine.transform.SetParent(root.transform, false);
            figurine.transform.localScale = Vector3.one * hs;
            // Centres the figurine on x and z and lifts its lowest point to the root's y, in
            // scaled units. For example, a bounds min.y of -0.2 at scale 0.25 shifts it up 0.05.
            figurine.transform.localPosition = new Vector3(-bounds.center.x * hs, -bounds.min.y * hs, -bounds.center.z * hs);
            Visuals.FixMaterials(figurine, "Custom/Creature");
        }
    }
}
