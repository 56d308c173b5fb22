/*
 * Loads effect definitions from JSON text assets in an asset bundle and turns each into a cached,
 * inactive prefab built from an optional animated model, one ParticleSystem per emitter, one
 * TrailRenderer per ribbon and an optional sound. Init must run before anything else, since it
 * fills the definition table and keeps the bundle that later supplies textures, models and clips.
 * Prefab looks up a definition, finds the particle shaders, then hands each emitter to
 * BuildEmitter and each model material to a WC3FxAnim slot. Non-looping results get WC3FxLife, so
 * spawned copies remove themselves. Icons reads portrait sprites from its own bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace WC3Creatures
{
    // Mirrors of the exported fx/<name>.json.  Field names match the exporter's JSON exactly.
    public class FxDef
    {
        public string name;
        public string seq;
        public float duration;
        public bool loop;
        public bool model;
        /// <summary>
        /// Keyed by layer name, matched against the first token of each model material's name in
        /// Prefab.
        /// </summary>
        public Dictionary<string, FxMat> materials = new Dictionary<string, FxMat>();
        public List<FxEmitter> emitters = new List<FxEmitter>();
        public List<FxRibbon> ribbons = new List<FxRibbon>();
        public List<string> sounds = new List<string>();
    }

    public class FxMat
    {
        public int filter;
        public float[][] alpha;
        public float @static = 1f;
    }

    public class FxEmitter
    {
        public string node;
        public float speed, variation, latitude, gravity, lifespan, rate;
        public float width, length, tailLength, time;
        /// <summary>
        /// BuildEmitter reads flags bit 0x20000 as a circle emitter, 0x80000 as local simulation
        /// and 0x100000 as horizontal billboards; headOrTail 0 draws billboards, other values
        /// stretch, and 1 picks the tail frame ranges.
        /// </summary>
        public int filter, rows, cols, headOrTail, tex, squirt, flags;
        public float[][] colors;
        public int[] alphas;
        public float[] scaling;
        /// <summary>
        /// Each is [first frame, last frame, repeats], consumed by AddRange.
        /// </summary>
        public int[] headLife, headDecay, tailLife, tailDecay;
        public float[] pos, axisX, axisY, axisZ;
        /// <summary>
        /// Pairs of [normalised time, particles per second]; later duplicates of a time overwrite
        /// earlier ones.
        /// </summary>
        public float[][] rateCurve;
        public float[][] visCurve;   // visibility spans (0..1), gates emission
        /// <summary>
        /// Pairs of [fraction of duration, particle count]; used only when squirt is nonzero.
        /// </summary>
        public float[][] bursts;
    }

    public class FxRibbon
    {
        public string node;
        public float above, below, alpha, lifespan, rate, gravity;
        public float[] color, pos;
        public int tex, filter, rows, cols;
        public float[][] visCurve;
        public float[][] alphaCurve;
    }

    // Runtime loader for the fx bundle: each <name>_fx TextAsset holds an effect
    // definition (Newtonsoft), from which a prefab is built out of an optional
    // wc3fxm_<name> model, particle emitters, ribbon trails and a sound.
    public static class Fx
    {
        /// <summary>
        /// For example 150 model units become 1.5 m before the caller's scale is applied.
        /// </summary>
        const float S = 0.01f;     // model units -> metres
        static AssetBundle _bundle;
        static GameObject _holder;
        static Shader _add, _blend;
        static GameObject _sfxTemplate;
        /// <summary>
        /// Keyed by the name inside the JSON, not the asset name, so two assets declaring the same
        /// name leave only the later one.
        /// </summary>
        static readonly Dictionary<string, FxDef> Defs = new Dictionary<string, FxDef>();
        /// <summary>
        /// Keyed by the string built in Prefab, so each name, scale, loop and sound combination
        /// gets its own prefab.
        /// </summary>
        static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();

        public static void Init(AssetBundle bundle)
        {
            _bundle = bundle;
            // Only TextAssets whose names end in "_fx" are read; one that fails to deserialize is
            // logged and skipped without stopping the rest.
            foreach (var asset in bundle.LoadAllAssets<TextAsset>().Where(t => t.name.EndsWith("_fx")))
            {
                try
                {
                    var d = JsonConvert.DeserializeObject<FxDef>(asset.text);
                    Defs[d.name] = d;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"fx {asset.name}: {e.Message}");
                }
            }
            Plugin.Log.LogInfo($"fx: {Defs.Count} effects");
        }

        public static IEnumerable<string> Names { get { return Defs.Keys; } }
        /// <summary>
        /// Returns null for an unknown name.
        /// </summary>
        public static FxDef Def(string name) { FxDef d; Defs.TryGetValue(name, out d); return d; }

        /// <summary>Find the game's Legacy particle shaders once, among the loaded shaders or,
        /// failing that, in the materials of a few known prefabs.</summary>
        static void Shaders()
        {
            // Returns at once once both shaders are known; while either is missing, every call
            // searches again.
            if (_add && _blend) return;
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (!_add && s.name == "Legacy Shaders/Particles/Additive") _add = s;
                if (!_blend && s.name == "Legacy Shaders/Particles/Alpha Blended") _blend = s;
            }
            if (_add && _blend) return;
            // Fallback: steal from a loaded VFX prefab's materials.
            foreach (var p in new[] { "ancientbarkspear_projectile", "Acorn", "staff_fireball_projectile" }
                .Select(n => PrefabManager.Instance.GetPrefab(n)).Where(p => p))
                foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials.Where(m => m && m.shader))
                    {
                        if (!_add && m.shader.name == "Legacy Shaders/Particles/Additive") _add = m.shader;
                        if (!_blend && m.shader.name == "Legacy Shaders/Particles/Alpha Blended") _blend = m.shader;
                        if (_add && _blend) return;
                    }
            // Reached only when at least one shader is still missing; logs which of the two were
            // found.
            Plugin.Log.LogWarning($"fx shaders: additive={!!_add} blend={!!_blend}");
        }

        // Filters drawn additively: emitter filters 1 and 4, material layer filters 3 and 4.
        static bool Additive(int filter) { return filter == 1 || filter == 4; }
        /// <summary>
        /// Used for model material layers and ribbons, while Additive is used for emitters.
        /// </summary>
        static bool AdditiveLayer(int filter) { return filter == 3 || filter == 4; }

        /// <summary>
        /// Each call creates a new material; the tint is set to mid-grey at half alpha, the same
        /// base WC3FxAnim scales, and queue 3100 places it after the default transparent queue of
        /// 3000.
        /// </summary>
        static Material Mat(Texture tex, bool additive)
        {
            var m = new Material(additive ? _add : _blend);
            m.mainTexture = tex;
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            m.renderQueue = 3100;
            return m;
        }

        /// <summary>
        /// Returns null after a warning when the bundle has no texture of that name.
        /// </summary>
        static Texture2D Tex(string name)
        {
            var t = _bundle.LoadAsset<Texture2D>(name);
            if (!t) Plugin.Log.LogWarning($"fx texture missing: {name}");
            return t;
        }

        /// <summary>scale multiplies all emitter/object sizes and positions.  loop forces a
        /// looping ParticleSystem (for continuous spawners); otherwise the fx auto-despawns at
        /// duration + longest lifespan via WC3FxLife.</summary>
        public static GameObject Prefab(string name, float scale = 1f, bool loop = false, bool sound = true)
        {
            var key = $"{name}@{scale:0.###}{(loop ? "L" : "")}{(sound ? "" : "q")}";
            GameObject cached;
            // The cached object is the prefab itself, so callers must instantiate it rather than
            // use it directly.
            if (Cache.TryGetValue(key, out cached)) return cached;
            var def = Def(name);
            if (def == null) { Plugin.Log.LogError($"fx {name}: unknown"); return null; }
            Shaders();

            // The holder is inactive so the prefabs under it never run Start, which keeps
            // WC3FxLife and WC3FxAnim dormant until a copy is spawned; DontDestroyOnLoad keeps it
            // across scene loads.
            if (!_holder)
            {
                _holder = new GameObject("WC3FxPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var go = new GameObject("wc3fx_" + key);
            go.transform.SetParent(_holder.transform, false);
            // The effect loops if either the caller or the definition asks for it.
            var looping = loop || def.loop;
            float maxLife = 0f;

            if (def.model)
            {
                // When def.model is set but the bundle has no wc3fxm_ asset, the model is skipped
                // and the rest is still built.
                var asset = _bundle.LoadAsset<GameObject>("wc3fxm_" + name);
                if (asset)
                {
                    var m = UnityEngine.Object.Instantiate(asset, go.transform, false);
                    m.name = "model";
                    m.transform.localScale = Vector3.one * scale;
                    // Keep the animator running when off-screen.
                    var anim = m.GetComponent<Animator>();
                    if (anim) anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    var fxAnim = go.AddComponent<WC3FxAnim>();
                    // Floored at .05 so WC3FxAnim never divides by zero.
                    fxAnim.duration = Mathf.Max(.05f, def.duration);
                    fxAnim.loop = looping;
                    foreach (var rend in m.GetComponentsInChildren<Renderer>(true))
                    {
                        var mats = rend.sharedMaterials;
                        for (var i = 0; i < mats.Length; i++)
                        {
                            // A material named "Layer1.001 (Instance)" yields layer "Layer1",
                            // which also picks texture name_Layer1; an empty slot falls back to
                            // "mat0".
                            var layer = mats[i] ? mats[i].name.Split(' ')[0].Split('.')[0] : "mat0";
                            FxMat fm;
                            def.materials.TryGetValue(layer, out fm);
                            var tex = Tex(name + "_" + layer);
                            // A layer with no entry in materials gets an alpha-blended material.
                            mats[i] = Mat(tex, fm != null && AdditiveLayer(fm.filter));
                            // A slot is hidden only when its static alpha is at or below .001 and
                            // it has no alpha curve.
                            fxAnim.slots.Add(new WC3FxAnim.Slot
                            {
                                renderer = rend,
                                index = i,
                                alpha = Curve(fm != null ? fm.alpha : null, fm != null ? fm.@static : 1f),
                                shown = fm == null || fm.@static > .001f || fm.alpha != null,
                            });
                        }
                        // The edited array must be written back, because sharedMaterials returns a
                        // copy.
                        rend.sharedMaterials = mats;
                        rend.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
            }

            foreach (var e in def.emitters)
            {
                var n = new GameObject("pe_" + e.node);
                n.transform.SetParent(go.transform, false);
                n.transform.localPosition = V(e.pos) * scale;
                // Tracks the longest particle lifespan for the despawn delay computed below.
                maxLife = Mathf.Max(maxLife, e.lifespan);
                BuildEmitter(n, e, def, name, scale, looping);
            }

            foreach (var r in def.ribbons)
            {
                var n = new GameObject("rb_" + r.node);
                n.transform.SetParent(go.transform, false);
                n.transform.localPosition = V(r.pos) * scale;
                var trail = n.AddComponent<TrailRenderer>();
                trail.time = Mathf.Max(.05f, r.lifespan);
                // For example above 10 and below 10 at scale 1 give 0.2 m, and the width never
                // drops under .02.
                trail.widthMultiplier = Mathf.Max(.02f, (r.above + r.below) * S * scale);
                trail.minVertexDistance = .05f * scale;
                var col = new Color(r.color[0], r.color[1], r.color[2], r.alpha);
                trail.startColor = col;
                // The trail keeps the ribbon colour but fades to transparent toward its end.
                trail.endColor = new Color(col.r, col.g, col.b, 0);
                // Drawn additively when the ribbon filter is 3 or 4.
                trail.material = Mat(Tex($"{name}_tex{r.tex}"), AdditiveLayer(r.filter) || r.filter == 3);
                trail.shadowCastingMode = ShadowCastingMode.Off;
                maxLife = Mathf.Max(maxLife, r.lifespan);
            }
            // WC3FxTrails clears the trails whenever a copy is enabled, so each one starts with
            // empty trails.
            if (def.ribbons.Count > 0) go.AddComponent<WC3FxTrails>();

            // When sound is false the key carries "q" and no sound child is added.
            if (sound && def.sounds.Count > 0)
            {
                var s = Sfx(name);
                if (s) UnityEngine.Object.Instantiate(s, go.transform, false).name = "sfx";
            }
            // For example duration 1 and a longest lifespan of 0.8 give 2.1 s before the spawned
            // copy is destroyed.
            if (!looping) go.AddComponent<WC3FxLife>().life = def.duration + maxLife + .3f;
            Cache[key] = go;
            return go;
        }

        /// <summary>Sound-effect prefab playing the effect's clips, cloned from a game sfx prefab.</summary>
        public static GameObject Sfx(string name)
        {
            var def = Def(name);
            if (def == null || def.sounds.Count == 0) return null;
            var key = "sfx_wc3fx_" + name;
            // A sound prefab made by an earlier call is reused from PrefabManager instead of being
            // cloned again.
            var existing = PrefabManager.Instance.GetPrefab(key);
            if (existing) return existing;
            var donor = PrefabManager.Instance.GetPrefab("sfx_greydwarf_elite_alerted");
            // Returns null when the donor prefab is not loaded.
            if (!donor) return null;
            var go = PrefabManager.Instance.CreateClonedPrefab(key, donor);
            var zsfx = go.GetComponent<ZSFX>();
            // Clip names not found in the bundle are dropped, so the array may be shorter than the
            // sounds list.
            zsfx.m_audioClips = def.sounds.Select(s => _bundle.LoadAsset<AudioClip>(s))
                .Where(a => a).ToArray();
            zsfx.m_minPitch = .97f;
            zsfx.m_maxPitch = 1.03f;
            zsfx.m_minVol = zsfx.m_maxVol = 1f;
            return go;
        }

        /// <summary>
        /// Null gives the zero vector; otherwise at least three elements are required.
        /// </summary>
        static Vector3 V(float[] a) { return a != null ? new Vector3(a[0], a[1], a[2]) : Vector3.zero; }

        /// <summary>
        /// Null or empty input gives a flat curve at fallback over 0..1; otherwise each [time,
        /// value] pair becomes a key and the tangents are smoothed.
        /// </summary>
        static AnimationCurve Curve(float[][] pts, float fallback)
        {
            if (pts == null || pts.Length == 0) return AnimationCurve.Constant(0, 1, fallback);
            var c = new AnimationCurve();
            foreach (var p in pts) c.AddKey(new Keyframe(p[0], p[1]));
            for (var i = 0; i < c.length; i++) c.SmoothTangents(i, 0);
            return c;
        }

        static void BuildEmitter(GameObject go, FxEmitter e, FxDef d, string name, float scale, bool looping)
        {
            // Flag bits of the emitter; see the notes on FxEmitter.flags.
            var cone = (e.flags & 0x20000) != 0;
            var local = (e.flags & 0x80000) != 0;    // simulate in local space
            var xy = (e.flags & 0x100000) != 0;      // horizontal billboards

            // Fall back to a default basis where an axis is missing.
            var ax = V(e.axisX);
            var ay = V(e.axisY);
            var bz = V(e.axisZ);
            // The default basis is Z up and Y forward, with X taken as the cross product of Y and
            // Z.
            if (bz.sqrMagnitude < .0001f) bz = Vector3.up;
            if (ay.sqrMagnitude < .0001f) ay = Vector3.forward;
            if (ax.sqrMagnitude < .0001f) ax = Vector3.Cross(ay, bz);

            // The sign of the latitude is ignored.
            var lat = Mathf.Abs(e.latitude);
            var ps = go.AddComponent<ParticleSystem>();
            // The fresh system is stopped and cleared before setup, because Unity does not allow
            // main.duration to change while a system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = Mathf.Max(.05f, d.duration);
            main.loop = looping;
            main.playOnAwake = true;
            main.startLifetime = Mathf.Max(.02f, e.lifespan);
            var v = Mathf.Clamp01(e.variation);
            // For example speed 200 and variation .25 at scale 1 give a random start speed between
            // 1.5 and 2.5 m/s; variation is clamped to 0..1.
            main.startSpeed = new ParticleSystem.MinMaxCurve(e.speed * (1 - v) * S * scale, e.speed * (1 + v) * S * scale);
            // Start at the largest size; the size-over-life curve scales down from there.
            var maxScale = Mathf.Max(.001f, e.scaling.Max());
            // For example a largest scaling of 50 at scale 1 gives a start size of 1 m.
            main.startSize = maxScale * 2 * S * scale;
            main.startColor = Color.white;
            // Converted to m/s² and divided by 9.81, since the modifier multiplies physics
            // gravity; gravity 981 at scale 1 gives a modifier of 1.
            main.gravityModifier = e.gravity * S * scale / 9.81f;
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.maxParticles = 2000;

            var emission = ps.emission;
            // Burst times are fractions of main.duration; counts at or below .5 are dropped and
            // larger ones capped at 500.
            if (e.squirt != 0 && e.bursts != null && e.bursts.Length > 0)
            {
                emission.rateOverTime = 0f;
                emission.SetBursts(e.bursts
                    .Where(b => b[1] > .5f)
                    .Select(b => new ParticleSystem.Burst(b[0] * main.duration, (short)Mathf.Min(500f, b[1])))
                    .ToArray());
            }
            else
            {
                // Stepped emission rate over the effect's duration, gated by the visibility track.
                var keys = new SortedDictionary<float, float>();
                foreach (var p in e.rateCurve ?? new float[0][]) keys[p[0]] = p[1];
                // With no rate keys, the base rate holds from time 0 to 1.
                if (keys.Count == 0) { keys[0] = e.rate; keys[1] = e.rate; }
                // Visibility times are added as keys with the rate interpolated from the smoothed
                // rate curve, then every key is zeroed where visibility is at or below .5; for
                // example rate 10 with visibility [[0,1],[0.6,0]] emits 10 per second until 0.6
                // and none after.
                if (e.visCurve != null)
                {
                    var vis = Curve(e.visCurve, 1f);
                    foreach (var p in e.visCurve)
                        if (!keys.ContainsKey(p[0]))
                            keys[p[0]] = Curve(e.rateCurve, e.rate).Evaluate(p[0]);
                    foreach (var t in keys.Keys.ToList())
                        keys[t] *= vis.Evaluate(t) > .5f ? 1f : 0f;
                }
                var rc = new AnimationCurve(keys.Select(p => new Keyframe(p.Key, p.Value)).ToArray());
                // Infinite tangents make each rate hold until the next key instead of ramping.
                for (var i = 0; i < rc.length; i++) StepTangents(rc, i);
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(1f, rc);
            }

            var shape = ps.shape;
            shape.enabled = true;
            // Half of the larger of width and length, in metres.
            var rOuter = Mathf.Max(e.width, e.length) / 2 * S * scale;
            // The circle's arc is twice the latitude, clamped to 1..360, and it is rotated by 90
            // minus latitude; latitude 45 gives a 90 degree arc rotated 45 degrees.
            if (cone)
            {
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = Mathf.Max(.001f, rOuter);
                shape.radiusThickness = rOuter > .001f ? 1f : 0f;
                shape.arc = Mathf.Clamp(lat * 2f, 1, 360);
                go.transform.localRotation = Quaternion.LookRotation(ax, bz);
                shape.rotation = new Vector3(0f, 0f, 90 - Mathf.Min(lat, 180));
            }
            else if (lat < 89f)
            {
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = Mathf.Max(.01f, lat);
                shape.radius = Mathf.Max(.001f, rOuter);
                shape.radiusThickness = 1f;
                go.transform.localRotation = Quaternion.LookRotation(bz, ay);
            }
            else
            {
                shape.shapeType = lat < 135f ? ParticleSystemShapeType.Hemisphere : ParticleSystemShapeType.Sphere;
                shape.radius = Mathf.Max(.001f, rOuter);
                shape.radiusThickness = rOuter > .001f ? 1f : 0f;
                go.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(ax, bz).sqrMagnitude > 0 ? -ay : Vector3.forward, bz);
                if (shape.shapeType == ParticleSystemShapeType.Hemisphere) shape.rotation = new Vector3(-90f, 0f, 0f);
            }

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // The middle key time comes from e.time clamped to .01..0.99, so it never coincides
            // with the end keys.
            var u = Mathf.Clamp(e.time, S, .99f);
            Color Col(int i) { return new Color(e.colors[i][0], e.colors[i][1], e.colors[i][2]); }
            var grad = new Gradient();
            // Three colours and three alphas in 0..255 are keyed at 0, u and 1, so colors and
            // alphas need at least three entries each.
            grad.SetKeys(
                new[] { new GradientColorKey(Col(0), 0f), new GradientColorKey(Col(1), u), new GradientColorKey(Col(2), 1f) },
                new[] { new GradientAlphaKey(e.alphas[0] / 255f, 0f), new GradientAlphaKey(e.alphas[1] / 255f, u), new GradientAlphaKey(e.alphas[2] / 255f, 1f) });
            col.color = grad;

            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // Sizes are divided by the peak, so the largest key equals startSize; scaling [10, 50,
            // 0] gives 0.2, 1 and 0.
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, e.scaling[0] / maxScale), new Keyframe(u, e.scaling[1] / maxScale), new Keyframe(1, e.scaling[2] / maxScale)));

            // Frame animation over a rows x cols texture sheet.
            var frames = Mathf.Max(1, e.rows * e.cols);
            if (frames > 1)
            {
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true;
                tsa.mode = ParticleSystemAnimationMode.Grid;
                tsa.numTilesX = Mathf.Max(1, e.cols);
                tsa.numTilesY = Mathf.Max(1, e.rows);
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                var head = e.headOrTail != 1;
                var life = head ? e.headLife : e.tailLife;
                var decay = head ? e.headDecay : e.tailDecay;
                var fc = new AnimationCurve();
                AddRange(fc, life, 0, u);
                // Decay ranges are used when either their first or last frame is nonzero;
                // otherwise the last life frame holds until the end.
                if (decay != null && (decay[0] != 0 || decay[1] != 0)) AddRange(fc, decay, u, 1);
                else fc.AddKey(new Keyframe(1, (life[1] + .99f) / frames));
                for (var i = 0; i < fc.length; i++) LinearTangents(fc, i);
                // Values are fractions of the sheet; with 16 frames and life range [0, 3, 1] over
                // 0..0.5, keys sit at (0, 0.01/16) and (0.4995, 3.99/16), so the offsets land
                // inside frames 0 and 3.
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, fc);
            }

            var rend = go.GetComponent<ParticleSystemRenderer>();
            // Stretched particles take their length from velocity scaled by tailLength, floored at
            // .01.
            if (e.headOrTail != 0)
            {
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                rend.velocityScale = Mathf.Max(S, e.tailLength);
                rend.lengthScale = 1f;
            }
            else rend.renderMode = xy ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
            // Emitters with filter 1 or 4 are drawn additively.
            rend.material = Mat(Tex($"{name}_tex{e.tex}"), Additive(e.filter));
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.sortingFudge = 0f;

            // Frame range [start, end, repeats] spread evenly over u0..u1.
            void AddRange(AnimationCurve curve, int[] range, float u0, float u1)
            {
                var repeats = Mathf.Max(1, range[2]);
                var step = (u1 - u0) / repeats;
                for (var i = 0; i < repeats; i++)
                {
                    var t0 = u0 + step * i;
                    var t1 = t0 + step * .999f;
                    curve.AddKey(new Keyframe(t0, (range[0] + S) / frames, 0f, 0f));
                    curve.AddKey(new Keyframe(t1, (range[1] + .99f) / frames, 0f, 0f));
                }
            }
        }

        /// <summary>
        /// Infinite tangents hold each key's value flat until the next key.
        /// </summary>
        static void StepTangents(AnimationCurve c, int i)
        {
            var k = c[i]; k.inTangent = float.PositiveInfinity; k.outTangent = float.PositiveInfinity; c.MoveKey(i, k);
        }

        /// <summary>
        /// Each tangent is the slope to its neighbour, with .0001 guarding against keys at the same
        /// time.
        /// </summary>
        static void LinearTangents(AnimationCurve c, int i)
        {
            var k = c[i];
            if (i > 0) { var p = c[i - 1]; k.inTangent = (k.value - p.value) / Mathf.Max(.0001f, k.time - p.time); }
            if (i < c.length - 1) { var n = c[i + 1]; k.outTangent = (n.value - k.value) / Mathf.Max(.0001f, n.time - k.time); }
            c.MoveKey(i, k);
        }
    }

    /// <summary>Drives model materials' tint alpha through WC3 layer alpha curves.</summary>
    public class WC3FxAnim : MonoBehaviour
    {
        [Serializable]
        public class Slot
        {
            public Renderer renderer;
            public int index;
            public AnimationCurve alpha;
            public bool shown;
        }
        /// <summary>
        /// Each slot names one material index on one renderer, with its alpha curve over normalised
        /// effect time.
        /// </summary>
        public List<Slot> slots = new List<Slot>();
        public float duration = 1f;
        public bool loop;

        float _t0;
        /// <summary>
        /// Arrays of per-instance materials, in the same order as _rs.
        /// </summary>
        Material[][] _mats;
        Renderer[] _rs;

        void Start()
        {
            _t0 = Time.time;
            _rs = slots.Select(s => s.renderer).Distinct().Where(r => r).ToArray();
            // Renderer.materials makes per-renderer copies, so each spawned effect fades its own
            // materials; OnDestroy destroys them.
            _mats = _rs.Select(r => r.materials).ToArray(); // one allocation at spawn
            Apply(0f);
        }

        void OnDestroy() { if (_mats != null) foreach (var ms in _mats) foreach (var m in ms) Destroy(m); }

        void Update()
        {
            // Normalised time; looping keeps the fractional part (2.3 becomes 0.3), otherwise it
            // clamps and holds the last value.
            var u = (Time.time - _t0) / duration;
            Apply(loop ? u - Mathf.Floor(u) : Mathf.Clamp01(u));
        }

        void Apply(float u)
        {
            foreach (var s in slots)
            {
                if (!s.renderer) continue;
                var ri = Array.IndexOf(_rs, s.renderer);
                // Slots whose renderer is gone or whose index exceeds its material count are
                // skipped.
                if (ri < 0 || s.index >= _mats[ri].Length) continue;
                var mat = _mats[ri][s.index];
                var a = s.shown ? Mathf.Clamp01(s.alpha.Evaluate(u)) : 0f;
                // The curve value scales the base half alpha, so a curve value of 0.4 gives a tint
                // alpha of 0.2.
                if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f * a));
            }
        }
    }

    /// <summary>Self-despawn for fire-and-forget effects.</summary>
    public class WC3FxLife : MonoBehaviour
    {
        public float life = 2f;
        /// <summary>
        /// The timer starts when a spawned copy first becomes active.
        /// </summary>
        void Start() { Destroy(gameObject, life); }
    }

    /// <summary>Clears ribbon trails when the effect is enabled or started.</summary>
    public class WC3FxTrails : MonoBehaviour
    {
        /// <summary>
        /// Runs on enable and again on Start, so trails are cleared both when a copy is spawned and
        /// when it is re-enabled.
        /// </summary>
        void OnEnable() { foreach (var t in GetComponentsInChildren<TrailRenderer>()) t.Clear(); }
        void Start() { foreach (var t in GetComponentsInChildren<TrailRenderer>()) t.Clear(); }
    }

    /// <summary>Per-unit portrait sprites.</summary>
    public static class Icons
    {
        internal static AssetBundle Bundle;
        public static Sprite Get(string model)
        {
            // Returns null while no bundle is set or for a null model; otherwise LoadAsset returns
            // null when no icon_ sprite of that name exists.
            if (!Bundle || model == null) return null;
            return Bundle.LoadAsset<Sprite>("icon_" + model);
        }
    }
}
