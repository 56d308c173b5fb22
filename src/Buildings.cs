/*
 * Turns a model into a hammer-buildable piece. MakePiece clones an existing base piece, strips its
 * children and colliders, mounts the model with a box collider sized from model info, and points
 * wear states and name tokens at the new id. Register then builds the hammer config with icon and
 * cost, and adds English and Russian strings under the same keys MakePiece used. Add loads the
 * model from the bundle and runs both in that order; altar code also calls MakePiece and Register
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WC3Creatures
{
    /// <summary>
    /// Add loads Model from the bundle as "wc3_" plus Model and also uses it as the key into the
    /// model size table; Base names the piece whose components are cloned.
    /// </summary>
    public class BuildingDef
    {
        public string Id;
        public string Model;
        public string Name, NameRu, Description, DescriptionRu;
        public float Health = 1500f;
        public string Base = "stone_wall_4x2";
        public float Footprint = 0.7f;      // collider size relative to the model footprint
        public string Station = "piece_stonecutter";
        public List<DropDef> Cost = new List<DropDef> { new DropDef { Item = "Stone", Min = 20 } };
    }

    public static class Buildings
    {
        public static GameObject MakePiece(string id, GameObject model, string modelName, string basePiece, float health, float footprint)
        {
            var bp = PrefabManager.Instance.GetPrefab(basePiece);
            var go = PrefabManager.Instance.CreateClonedPrefab(id, bp);
            // The children are copied with ToList before destroying, because DestroyImmediate
            // changes the live transform list while it is being walked; afterwards only the root's
            // own components remain.
            foreach (var t in go.transform.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(t.gameObject);
            foreach (var c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);

            var vis = UnityEngine.Object.Instantiate(model, go.transform, false);
            vis.name = "visual";
            var anim = vis.GetComponent<Animator>();
            if (anim) anim.cullingMode = AnimatorCullingMode.CullCompletely;
            Visuals.FixMaterials(vis, "Custom/Creature");

            // Without a model table entry the collider falls back to a 3 by 3 by 3 box. A negative
            // zmin lifts the visual so its lowest vertex sits on the pivot: zmin -0.4 gives local
            // y 0.4.
            float height = 3f, size = 3f;
            if (Defs.Models.TryGetValue(modelName, out var info))
            {
                height = info.height_m;
                size = info.size_m;
                vis.transform.localPosition = new Vector3(0f, info.zmin_m < 0f ? -info.zmin_m : 0f, 0f);
            }

            var col = go.AddComponent<BoxCollider>();
            // Footprint shrinks only the horizontal extent, and the center sits half the height up
            // so the box rests on the pivot: size 4, footprint 0.7, height 5 gives a 2.8 x 5 x 2.8
            // box centered at y 2.5.
            col.size = new Vector3(size * footprint, height, size * footprint);
            col.center = new Vector3(0f, height * 0.5f, 0f);

            var wear = go.GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_health = health;
                // All wear states reference the same visual object, so the damage level never
                // changes what is shown.
                wear.m_new = vis; wear.m_worn = vis; wear.m_broken = vis; wear.m_wet = null;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
                wear.m_supports = true;
            }

            var piece = go.GetComponent<Piece>();
            // These tokens must match the keys Register writes, minus the leading $.
            piece.m_name = "$piece_" + id.ToLowerInvariant();
            piece.m_description = "$piece_" + id.ToLowerInvariant() + "_desc";
            piece.m_groundOnly = true;
            piece.m_noInWater = true;
            piece.m_allowedInDungeons = false;
            return go;
        }

        public static void Register(GameObject go, string id, List<DropDef> cost,
            string nameEn, string nameRu, string descEn, string descRu, string model = null, string station = "piece_stonecutter")
        {
            // Hammer icon: the model's icon, else a rendered one.
            Sprite icon = Icons.Get(model);
            // A failed render is swallowed and leaves icon null, so the piece still registers.
            if (!icon) { try { icon = RenderManager.Instance.Render(go, RenderManager.IsometricRotation); } catch { } }

            var cfg = new PieceConfig
            {
                Name = "$piece_" + id.ToLowerInvariant(),
                Description = "$piece_" + id.ToLowerInvariant() + "_desc",
                PieceTable = PieceTables.Hammer,
                Category = "WC3",
                CraftingStation = station,
                Icon = icon,
                Requirements = cost.Select(c => new RequirementConfig(c.Item, c.Min, 0, true)).ToArray()
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, true, cfg));
            // The Russian name falls back to English; descriptions fall back to English, then to
            // an empty string.
            Loc.Add(
                new Dictionary<string, string> {
                    { "piece_" + id.ToLowerInvariant(), nameEn },
                    { "piece_" + id.ToLowerInvariant() + "_desc", descEn ?? "" } },
                new Dictionary<string, string> {
                    { "piece_" + id.ToLowerInvariant(), nameRu ?? nameEn },
                    { "piece_" + id.ToLowerInvariant() + "_desc", descRu ?? descEn ?? "" } });
        }

        public static void Add(BuildingDef b, AssetBundle bundle)
        {
            var visual = bundle.LoadAsset<GameObject>("wc3_" + b.Model);
            if (!visual) { Plugin.Log.LogError(b.Id + ": model wc3_" + b.Model + " missing"); return; }
            var go = MakePiece(b.Id, visual, b.Model, b.Base, b.Health, b.Footprint);
            Register(go, b.Id, b.Cost, b.Name, b.NameRu, b.Description, b.DescriptionRu, b.Model, b.Station);
            Plugin.Log.LogInfo("added building " + b.Id);
        }
    }
}
