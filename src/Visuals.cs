/*
 * Replaces a creature prefab's visual child with an instance of a converted model, then refits the
 * prefab's eye point, capsule collider, footsteps and materials to that model. GroundOffset sets
 * the model's vertical placement, and FixMaterials rebuilds each renderer's materials with a
 * shader looked up once per name and kept in a static cache shared by every call. SetCorpse builds
 * a registered corpse prefab from a second model and puts it in the creature's death effects in
 * place of any ragdoll. WC3Corpse times each spawned corpse, sinks it for the last few seconds,
 * and lets the network owner remove it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WC3Creatures
{
    public static class Visuals
    {
        /// <summary>
        /// Keyed by the requested shader name; an entry whose Unity object has been destroyed is
        /// looked up again.
        /// </summary>
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        /// <summary>Replace the character prefab visual with the converted WC3 model, keep Humanoid stats.</summary>
        public static void Swap(GameObject prefab, GameObject model, CreatureDef d)
        {
            Transform root = prefab.transform;
            // Looked up before the new instance exists, because the new instance gets the same
            // name and Find could return it instead.
            Transform old = root.Find("Visual");

            GameObject vis = UnityEngine.Object.Instantiate(model, root, false);
            vis.name = "Visual";
            vis.transform.localPosition = new Vector3(0f, GroundOffset(prefab, d), 0f);
            vis.transform.localRotation = Quaternion.identity;
            if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);

            // The model must carry an Animator on its root object, or the next line fails.
            Animator anim = vis.GetComponent<Animator>();
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            if (!vis.GetComponent<CharacterAnimEvent>()) vis.AddComponent<CharacterAnimEvent>();

            Humanoid h = prefab.GetComponent<Humanoid>();
            // Reuses an existing EyePos child, otherwise makes one; SetParent covers both cases.
            Transform eye = root.Find("EyePos") ?? new GameObject("EyePos").transform;
            eye.SetParent(root, false);
            // Height 2 and Radius 0.5 give an eye at (0, 1.76, 0.25): near the top and slightly
            // forward.
            eye.localPosition = new Vector3(0f, d.Height * 0.88f, d.Radius * 0.5f);
            h.m_eye = eye;

            CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
            cap.height = d.Height;
            cap.radius = d.Radius;
            // Centring at half height puts the capsule's bottom at the prefab's local origin.
            cap.center = new Vector3(0f, d.Height * 0.5f, 0f);

            // Both bones are searched by trimmed name; Where drops any that were not found.
            Transform[] feet = new[] { Find(vis.transform, "Foot Left Ref"), Find(vis.transform, "Foot Right Ref") }
                .Where(t => t).ToArray();
            FootStep fs = prefab.GetComponent<FootStep>();
            if (fs)
            {
                // Feet are replaced only when both bones exist; otherwise the FootStep component
                // is removed.
                if (feet.Length == 2) fs.m_feet = feet;
                else UnityEngine.Object.DestroyImmediate(fs);
            }
            LevelEffects le = prefab.GetComponentInChildren<LevelEffects>(true);
            if (le) UnityEngine.Object.DestroyImmediate(le);

            FixMaterials(vis);
        }

        /// <summary>
        /// An explicit VisualOffsetY wins and an unknown model gives 0. A flying creature is
        /// centred on its bounds: zmin -0.5 and height 2 give -(1.5)*0.5 = -0.75. A ground model
        /// whose lowest point is below -0.05 is lifted by that amount, so zmin -0.3 gives +0.3.
        /// </summary>
        public static float GroundOffset(GameObject prefab, CreatureDef d)
        {
            if (d.VisualOffsetY.HasValue) return d.VisualOffsetY.Value;
            if (!Defs.Models.TryGetValue(d.Model, out ModelInfo m)) return 0f;
            if (prefab.GetComponent<Character>().m_flying) return -(m.zmin_m + m.height_m) * 0.5f;
            if (m.zmin_m < -0.05f) return -m.zmin_m;
            return 0f;
        }

        /// <summary>
        /// Depth-first search that returns the first transform, this one included, whose trimmed
        /// name matches.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name.Trim() == name) return t;
            foreach (Transform c in t)
            {
                Transform r = Find(c, name);
                if (r) return r;
            }
            return null;
        }
        /// <summary>Rebuild bundle materials with the creature shader, keeping the texture.</summary>
        public static void FixMaterials(GameObject vis, string shaderName = "Custom/Creature")
        {
            // Falls back to Custom/Creature when the requested shader is missing; if both are
            // missing, sh stays null and every material is left as it was.
            if (!_shaders.TryGetValue(shaderName, out Shader sh) || !sh)
                _shaders[shaderName] = sh = PrefabManager.Cache.GetPrefab<Shader>(shaderName) ?? PrefabManager.Cache.GetPrefab<Shader>("Custom/Creature");
            foreach (Renderer r in vis.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m || !sh) continue;
                    Texture tex = m.mainTexture;
                    // Cutout is detected by either the alpha-test keyword or the material name.
                    bool cut = m.IsKeywordEnabled("_ALPHATEST_ON") || m.name.Contains("cutout");
                    // A new material is made for each slot, so renderers never share one; only the
                    // main texture is carried over.
                    Material nm = new Material(sh) { name = m.name + "_vh" };
                    nm.SetTexture("_MainTex", tex);
                    if (cut) { nm.SetFloat("_Cutoff", 0.5f); nm.EnableKeyword("_ALPHATEST_ON"); }
                    nm.SetFloat("_Glossiness", 0f);
                    if (nm.HasProperty("_Metallic")) nm.SetFloat("_Metallic", 0f);
                    if (nm.HasProperty("_Color")) nm.SetColor("_Color", Color.white);
                    mats[i] = nm;
                }
                // The array is written back whole, since sharedMaterials hands out a copy.
                r.sharedMaterials = mats;
            }
            if (!sh) Plugin.Log.LogWarning(shaderName + " shader not found; keeping bundle shader");
        }

        public static void SetCorpse(GameObject prefab, GameObject corpseModel, CreatureDef d)
        {
            // The corpse prefab is a clone of the corpse model named after the creature id plus
            // _corpse.
            GameObject cpf = PrefabManager.Instance.CreateClonedPrefab(d.Id + "_corpse", corpseModel);
            // Marked non-persistent, so the corpse is not saved with the world.
            cpf.AddComponent<ZNetView>().m_persistent = false;
            cpf.AddComponent<WC3Corpse>();
            Animator an = cpf.GetComponent<Animator>();
            if (an) an.applyRootMotion = false;
            FixMaterials(cpf);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(cpf, false));

            Character c = prefab.GetComponent<Humanoid>();
            // Keeps the existing death effects except those with no prefab or with a Ragdoll; the
            // corpse effect is added so it inherits the dying creature's rotation and scale.
            var effects = c.m_deathEffects.m_effectPrefabs
                .Where(e => e.m_prefab && !e.m_prefab.GetComponent<Ragdoll>())
                .ToList();
            effects.Add(new EffectList.EffectData
            {
                m_prefab = cpf, m_enabled = true, m_inheritParentRotation = true, m_inheritParentScale = true
            });
            c.m_deathEffects.m_effectPrefabs = effects.ToArray();
        }
    }

    /// <summary>Worldside corpse: lies a while, sinks, then goes.</summary>
    public class WC3Corpse : MonoBehaviour
    {
        /// <summary>
        /// With the defaults, sinking starts at 12 - 3 = 9 seconds and moves 0.6 m/s, so the corpse
        /// drops 1.8 m before removal.
        /// </summary>
        public float m_lifetime = 12f;
        public float m_sinkTime = 3f;
        float _t;
        ZNetView _nview;

        void Awake() => _nview = GetComponent<ZNetView>();

        void Update()
        {
            _t += Time.deltaTime;
            if (_t > m_lifetime - m_sinkTime)
                transform.position += Vector3.down * (Time.deltaTime * 0.6f);
            // Only the owner of a valid net view removes the corpse, through ZNetScene.
            if (_t > m_lifetime && _nview && _nview.IsValid() && _nview.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
