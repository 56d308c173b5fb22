/*
 * Gives each creature its own voice clips for alert, idle and death by cloning vanilla sound
 * prefabs and swapping their clips. Init must run first to group the bundle's clips into sets;
 * until then Sfx finds nothing and Apply changes nothing. For each category, Apply asks Sfx for a
 * prefab, then Replace puts it in place of the existing sound entries in the matching effect list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace WC3Creatures
{
    // Voice clips are named <model>_<category>_<n>; everything before the last
    // underscore is the key of the set a clip belongs to.
    public static class Sounds
    {
        public static void Init(AssetBundle bundle)
        {
            _byKey = new Dictionary<string, List<AudioClip>>();
            foreach (var clip in bundle.LoadAllAssets<AudioClip>())
            {
                int i = clip.name.LastIndexOf('_');
                // Clips with no underscore, or only a leading one, belong to no set. For example,
                // "grunt_death_2" files under "grunt_death".
                if (i <= 0)
                {
                    continue;
                }
                string key = clip.name.Substring(0, i);
                if (!_byKey.TryGetValue(key, out List<AudioClip> list))
                {
                    _byKey[key] = list = new List<AudioClip>();
                }
                list.Add(clip);
            }
            Plugin.Log.LogInfo($"sounds: {_byKey.Sum(k => k.Value.Count)} clips in {_byKey.Count} sets");
        }

        public static void Apply(CreatureDef d, GameObject prefab)
        {
            // Boss voices play at full volume and others at 0.8. The value is only used when Sfx
            // builds a new prefab.
            float vol = d.Boss ? 1.0f : 0.8f;
            var ai = prefab.GetComponent<BaseAI>();
            var hum = prefab.GetComponent<Humanoid>();
            int done = 0;
            // Sfx returns null when there is no clip set or template, so the pattern fails and
            // this category keeps the base sounds.
            if (Sfx(d.Model, "alert", vol) is GameObject alert && ai)
            {
                Replace(ai.m_alertedEffects, alert); done++;
            }
            if (Sfx(d.Model, "idle", vol) is GameObject idle && ai)
            {
                Replace(ai.m_idleSound, idle);
                ai.m_idleSoundInterval = d.Boss ? 12f : 8f;
                ai.m_idleSoundChance = 0.35f;
                done++;
            }
            if (Sfx(d.Model, "death", vol) is GameObject death && hum)
            {
                Replace(hum.m_deathEffects, death); done++;
            }
            if (done > 0)
            {
                Plugin.Log.LogInfo($"{d.Id}: {done} WC3 voice sets");
            }
        }

        // clips grouped by "<model>_<category>"
        private static Dictionary<string, List<AudioClip>> _byKey;

        private static readonly Dictionary<string, string> Templates = new Dictionary<string, string>
        {
            { "alert", "sfx_greydwarf_elite_alerted" },
            { "idle", "sfx_greydwarf_elite_idle" },
            { "death", "sfx_greydwarf_elite_death" },
        };

        /// <summary>
        /// Builds or reuses one prefab per model and category. A reused prefab keeps the volume of
        /// the creature that built it first, so creatures sharing a model share that volume.
        /// </summary>
        private static GameObject Sfx(string model, string cat, float volume)
        {
            if (_byKey == null || !_byKey.TryGetValue($"{model}_{cat}", out List<AudioClip> clips))
            {
                return null;
            }
            string name = $"sfx_wc3_{model}_{cat}";
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing)
            {
                return existing;
            }
            // Only the three categories in Templates can be asked for, because the indexer throws
            // on any other key.
            GameObject tpl = PrefabManager.Instance.GetPrefab(Templates[cat]);
            if (!tpl)
            {
                return null;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, tpl);
            var z = prefab.GetComponent<ZSFX>();
            z.m_audioClips = clips.ToArray();
            z.m_minPitch = 0.97f;
            z.m_maxPitch = 1.03f;
            z.m_minVol = z.m_maxVol = volume;
            return prefab;
        }

        private static void Replace(EffectList list, GameObject sfx)
        {
            if (list == null || !sfx)
            {
                return;
            }
            // keep every effect that isn't a sound
            var kept = (list.m_effectPrefabs ?? new EffectList.EffectData[0])
                .Where(e => e.m_prefab && !e.m_prefab.GetComponent<ZSFX>()).ToList();
            kept.Add(new EffectList.EffectData { m_prefab = sfx, m_enabled = true });
            list.m_effectPrefabs = kept.ToArray();
        }
    }
}
