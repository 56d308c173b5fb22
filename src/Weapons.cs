/*
 * Turns weapon definitions into craftable items. Add checks that the bundle model and the base
 * item exist, builds requirements from the recipe entries whose items exist, and clones the base
 * item. It then reskins the clone, scales and extends its damage, sets an icon and registers the
 * item and its English and Russian texts. Reskin hides the base meshes in each attach slot and
 * puts the model there, using Axis to align the model's longest dimension with the original's and
 * to scale it to the original's length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WC3Creatures
{
    public class WeaponDef
    {
        public string Id;
        public string Model;
        public string Base;
        public string Name;
        public string NameRu;
        public string Description;
        public string DescriptionRu;
        public float Fire;
        public float Frost;
        public float Lightning;
        public float Spirit;
        public float Poison;
        /// <summary>
        /// DamageMult scales the base damages before the elemental amounts are added; LengthMul
        /// scales the fitted mesh length.
        /// </summary>
        public float DamageMult = 1f;
        public float LengthMul = 1f;
        public string Station = "forge";
        public int StationLevel = 1;
        public List<DropDef> Recipe = new List<DropDef>();
    }

    /// <summary>
    /// Weapons: clone a base weapon, swap its mesh for the WC3 one,
    /// set damage and crafting recipe.
    /// </summary>
    public static class Weapons
    {
        public static void Add(WeaponDef w, AssetBundle bundle)
        {
            var model = bundle.LoadAsset<GameObject>("wc3w_" + w.Model);
            // A missing model or base item aborts the whole weapon, so nothing is registered.
            if (!model) { Plugin.Log.LogError(w.Id + ": weapon model wc3w_" + w.Model + " missing"); return; }
            if (!PrefabManager.Instance.GetPrefab(w.Base))
            { Plugin.Log.LogError(w.Id + ": base " + w.Base + " not found"); return; }

            // Recipe
            var reqs = new List<RequirementConfig>();
            foreach (DropDef r in w.Recipe)
            {
                if (!PrefabManager.Instance.GetPrefab(r.Item))
                { Plugin.Log.LogWarning(w.Id + ": recipe item " + r.Item + " not found, skipped"); continue; }
                // Amount comes from Min and per-level upgrade amount from UpgradeCost; the
                // requirement is marked recoverable.
                reqs.Add(new RequirementConfig(r.Item, r.Min, r.UpgradeCost, true));
            }
            // Id FrostSword gives the token item_frostsword, the name $item_frostsword and the
            // description $item_frostsword_desc.
            string loc = "item_" + w.Id.ToLowerInvariant();
            var cfg = new ItemConfig
            {
                Name = "$" + loc,
                Description = "$" + loc + "_desc",
                CraftingStation = w.Station,
                MinStationLevel = w.StationLevel,
                Requirements = reqs.ToArray()
            };

            var item = new CustomItem(w.Id, w.Base, cfg);

            // Reskinning comes before the icon step, so a rendered fallback icon shows the new
            // mesh.
            int slots = Reskin(item.ItemPrefab, model, w.LengthMul);

            // Stats
            var sh = item.ItemDrop.m_itemData.m_shared;
            // All damages are multiplied first and the elemental amounts added after, so they are
            // not scaled: slash 50 with DamageMult 1.2 and Fire 10 gives slash 60 and fire
            // increased by 10.
            sh.m_damages.Modify(w.DamageMult);
            sh.m_damages.m_fire += w.Fire;
            sh.m_damages.m_frost += w.Frost;
            sh.m_damages.m_lightning += w.Lightning;
            sh.m_damages.m_spirit += w.Spirit;
            sh.m_damages.m_poison += w.Poison;
            sh.m_damagesPerLevel.Modify(w.DamageMult);
            sh.m_maxDurability *= 1.5f;
            // Tool tier is raised to at least 2 but never lowered.
            sh.m_toolTier = Mathf.Max(sh.m_toolTier, 2);

            // Inventory icon: bundle sprite first, Jotunn render as fallback.
            try
            {
                Sprite icon = Icons.Get(w.Model);
                if (!icon) icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (icon) sh.m_icons = new[] { icon };
            }
            catch (Exception e) { Plugin.Log.LogWarning(w.Id + ": icon render failed: " + e.Message); }

            ItemManager.Instance.AddItem(item);

            // Russian text falls back to the English name and description, and a missing
            // description becomes empty.
            Loc.Add(
                new Dictionary<string, string> { { loc, w.Name }, { loc + "_desc", w.Description ?? "" } },
                new Dictionary<string, string> { { loc, w.NameRu ?? w.Name }, { loc + "_desc", w.DescriptionRu ?? w.Description ?? "" } });
            Plugin.Log.LogInfo($"added weapon {w.Id} (base {w.Base}, {slots} mesh slots reskinned)");
        }

        /// <summary>
        /// Per slot: hide the original meshes, rotate the model so its major axis matches
        /// the original's major axis, and fit it to the original mesh's length along that axis.
        /// </summary>
        internal static int Reskin(GameObject prefab, GameObject model, float lengthMul)
        {
            // Slots are every transform whose name starts with attach; the item root is used only
            // when none exist.
            var slots = prefab.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("attach")).ToList();
            if (slots.Count == 0) slots.Add(prefab.transform);

            int done = 0;
            foreach (Transform slot in slots)
            {
                Transform ours = slot.Find("wc3_mesh");
                // Meshes under an earlier wc3_mesh are skipped. A mesh under another attach slot
                // is left to that slot, so the root slot does not count it twice.
                var vanilla = slot.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh && (!ours || !f.transform.IsChildOf(ours))
                    && (slot != prefab.transform || !slots.Any(o => o != slot && f.transform.IsChildOf(o)))).ToList();
                // Slots with no meshes are skipped and not counted in the returned total.
                if (vanilla.Count == 0) continue;

                var (axis, len) = Axis(slot, vanilla);
                // Original meshes are only hidden, so their measured size stays the reference.
                foreach (MeshFilter f in vanilla) { Renderer r = f.GetComponent<Renderer>(); if (r) r.enabled = false; }

                // The model starts at identity local transform, so its own long axis is measured
                // in its unrotated space.
                GameObject v = UnityEngine.Object.Instantiate(model, slot, false);
                v.name = "wc3_mesh";
                v.transform.localPosition = Vector3.zero;
                v.transform.localRotation = Quaternion.identity;
                v.transform.localScale = Vector3.one;

                var (vaxis, vlen) = Axis(v.transform, v.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh));
                v.transform.localRotation = Quaternion.FromToRotation(vaxis, axis);
                // Original length 1.2 and model length 2.4 with LengthMul 1 give scale 0.5; the
                // 0.01 floor avoids dividing by zero.
                v.transform.localScale = Vector3.one * (len * lengthMul / Mathf.Max(0.01f, vlen));

                Visuals.FixMaterials(v);
                done++;
            }
            return done;
        }

        /// <summary>Long axis + length of a set of meshes in `space`-local coordinates.</summary>
        static (Vector3 axis, float len) Axis(Transform space, IEnumerable<MeshFilter> filters)
        {
            // Collects the 8 corners of each mesh's local bounds, mapped into space, and takes
            // their overall box. The longest side wins, with ties going to x and then y. The sign
            // points toward whichever end lies farther from the origin: min (-0.1,-0.2,-0.1) and
            // max (0.1,1.0,0.1) give axis (0,1,0) and length 1.2.
            List<Vector3> pts = new List<Vector3>();
            foreach (MeshFilter f in filters)
            {
                Bounds b = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    pts.Add(space.InverseTransformPoint(f.transform.TransformPoint(p)));
                }
            }
            // With no meshes the result is up with length 1.
            if (pts.Count == 0) return (Vector3.up, 1f);
            Vector3 min = pts.Aggregate(Vector3.Min);
            Vector3 max = pts.Aggregate(Vector3.Max);
            Vector3 s = max - min;
            int a = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            Vector3 dir = Vector3.zero;
            dir[a] = Mathf.Abs(max[a]) >= Mathf.Abs(min[a]) ? 1f : -1f;
            return (dir, s[a]);
        }
    }
}
