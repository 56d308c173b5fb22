/*
 * Patches Character.Damage once with a prefix. The prefix records each hit whose attacker name
 * starts with "WC3_", storing both names without "(Clone)", the total, the damage breakdown, the
 * time and a damage type label. Detail and Summary format the stored entries on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WC3Creatures
{
    // Record WC3 monster hits without spamming the console.
    public static class DamageLog
    {
        public class Entry
        {
            public string Attacker, Victim, Kind;
            public float Total;
            public HitData.DamageTypes D;
            public float Time;
        }

        public static readonly List<Entry> Entries = new List<Entry>();
        static bool _patched;

        public static void Enable()
        {
            // The patch is applied once; later calls return early.
            if (_patched) return;
            new Harmony("wc3.creatures.damagelog").Patch(
                AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                prefix: new HarmonyMethod(typeof(DamageLog), nameof(Prefix)));
            _patched = true;
        }

        static void Prefix(Character __instance, HitData hit)
        {
            var atk = hit?.GetAttacker();
            // Hits with no attacker or a non-WC3 attacker are ignored; a void prefix never stops
            // the original Damage call.
            if (!atk || !atk.name.StartsWith("WC3_")) return;
            Entries.Add(new Entry
            {
                Attacker = atk.name.Replace("(Clone)", ""),
                Victim = __instance.name.Replace("(Clone)", ""),
                Total = hit.GetTotalDamage(),
                D = hit.m_damage,
                Time = Time.time,
                Kind = Profile(hit.m_damage)
            });
        }

        static string Profile(HitData.DamageTypes d)
        {
            var parts = new List<string>();
            // Types at 0.5 or below are left out of the label: blunt 10 and fire 0.3 give "blunt",
            // and a hit with no larger type gives an empty label.
            void Add(string n, float v) { if (v > 0.5f) parts.Add(n); }
            Add("blunt", d.m_blunt); Add("slash", d.m_slash); Add("pierce", d.m_pierce);
            Add("fire", d.m_fire); Add("frost", d.m_frost); Add("poison", d.m_poison);
            Add("lightning", d.m_lightning); Add("spirit", d.m_spirit);
            return string.Join("+", parts);
        }

        public static string Detail(int n)
        {
            // Returns the last n entries, or all of them when n exceeds the count.
            return string.Join("\n", Entries.Skip(Math.Max(0, Entries.Count - n))
                .Select(e => string.Format("t={0:0.00} {1} -> {2} [{3}] {4:0}", e.Time, e.Attacker, e.Victim, e.Kind, e.Total)));
        }

        public static string Summary()
        {
            if (Entries.Count == 0) return "no WC3 hits recorded";
            // Groups by attacker and damage label: hits of 100 and 50 give "hits 2, avg 75, max
            // 100".
            return string.Join("\n", Entries.GroupBy(e => e.Attacker + " [" + e.Kind + "]").Select(g =>
                string.Format("{0}: hits {1}, avg {2:0}, max {3:0}", g.Key, g.Count(), g.Average(e => e.Total), g.Max(e => e.Total))));
        }
    }
}
