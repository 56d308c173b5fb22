/*
 * Places lair objects into world zones that have already been generated, on the host, using random
 * choices seeded from the world seed and each zone's coordinates so that repeated runs pick the
 * same spots. First it collects the positions of lairs already in the world and the 32 m cells
 * that hold player-built objects. It then walks the zones in sorted order and tries a few random
 * points in each against the biome, altitude, flatness, base-distance and lair-spacing rules.
 * Without apply it only counts. With apply it spawns each accepted point, either directly or as a
 * stored ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WC3Creatures
{
    // Расставляет лагеря в уже сгенерированных зонах. Кандидаты выбираются детерминированно по сиду мира.
    public static class LairPopulate
    {
        private const float BaseClearance = 70f;
        private const float LairSpacing = 140f;
        private const float SpawnClearance = 250f;

        public static string Run(bool apply)
        {
            // Only the server holds the full zone and object tables read below, so clients are
            // refused before any reflection.
            if (!ZNet.instance || !ZNet.instance.IsServer())
                return "only the host (world owner) can do this";
            if (Defs.Lairs.Count == 0) return "no lairs defined";

            // Both tables are private fields, so they are read by reflection with Traverse; if
            // either comes back null the run stops.
            var generated = Traverse.Create(ZoneSystem.instance).Field("m_generatedZones")
                .GetValue<HashSet<Vector2s>>();
            var objects = Traverse.Create(ZDOMan.instance).Field("m_objectsByID")
                .GetValue<Dictionary<ZDOID, ZDO>>();
            if (generated == null || objects == null) return "world data not available";

            // уже стоящие логова — новые не ставим рядом
            var lairIds = Defs.Lairs.ToDictionary(l => l.Id.GetStableHashCode(), l => l);
            var placed = new List<Vector3>();
            var bases = new HashSet<Vector2i>();
            foreach (var zdo in objects.Values)
            {
                // A ZDO counts as a player build when it has a nonzero creator; only its 32×32 m
                // grid cell is kept.
                if (lairIds.ContainsKey(zdo.GetPrefab())) placed.Add(zdo.GetPosition());
                else if (zdo.GetLong(ZDOVars.s_creator, 0) != 0)
                {
                    // постройки игроков: запоминаем их клетки 32×32 м
                    var bp = zdo.GetPosition();
                    bases.Add(new Vector2i(Mathf.FloorToInt(bp.x / 32f), Mathf.FloorToInt(bp.z / 32f)));
                }
            }

            var world = WorldGenerator.instance;
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            var perType = new Dictionary<string, int>();
            int seed = world.GetSeed();

            // Iteration order affects which lair wins when two candidates are closer than the
            // spacing, so it is fixed by x and then y.
            foreach (var z in generated.OrderBy(z => z.x).ThenBy(z => z.y))  // детерминированный порядок зон
            {
                var zc = ZoneSystem.GetZonePos(z);
                // Example: a zone centred at (64, 64) has a magnitude of about 90.5, which is
                // under 250, so it is skipped.
                if (new Vector2(zc.x, zc.z).magnitude < SpawnClearance) continue;   // стартовая площадка

                // The zone's x and y are mixed into the world seed, so each zone draws the same
                // sequence on every run.
                var rng = new System.Random(seed ^ (z.x * 73856093) ^ (z.y * 19349663) ^ 0x5C3);
                // The lair types are shuffled by random keys, but the break at the end of this
                // loop means only the first type in that order is tried.
                foreach (var def in Defs.Lairs.OrderBy(l => rng.Next()))
                {
                    // PerZone acts as a chance capped at 1; for example, 0.08 keeps the type on
                    // about 8% of draws.
                    if (rng.NextDouble() > Math.Min(def.PerZone, 1)) continue;

                    for (int tries = 0; tries < 12; tries++)
                    {
                        // Candidates fall within 28 m of the zone centre on each axis.
                        var p = zc + new Vector3((float)(rng.NextDouble() * 56 - 28), 0,
                            (float)(rng.NextDouble() * 56 - 28));
                        if ((world.GetBiome(p.x, p.z, 0.02f, false) & def.BiomeEnum) == 0) continue;   // нужный биом

                        p.y = world.GetHeight(p.x, p.z);
                        float alt = p.y - waterLevel;
                        // The floor is at least 1 m above the water level even when MinAltitude is
                        // lower.
                        if (alt < Mathf.Max(1, def.MinAltitude) || alt > def.MaxAltitude) continue;
                        // Heights 3 m east and 3 m north must each be within 1.5 m of the point.
                        if (Mathf.Max(Mathf.Abs(world.GetHeight(p.x + 3, p.z) - p.y),
                            Mathf.Abs(world.GetHeight(p.x, p.z + 3) - p.y)) > 1.5f) continue;   // ровная площадка

                        // рядом с постройками игроков не ставим
                        if (OverlapsBase(p)) continue;

                        // The check uses squared distance, so 140 m becomes 19600. The list holds
                        // existing lairs and points accepted earlier in this run, including during
                        // a dry run, so the count matches what apply would place.
                        if (placed.Any(o => (o - p).sqrMagnitude < LairSpacing * LairSpacing)) continue;
                        placed.Add(p);
                        perType[def.Id] = perType.TryGetValue(def.Id, out int c) ? c + 1 : 1;

                        // When apply is false the point is still recorded and counted, so the
                        // report shows what would be placed.
                        if (apply)
                            Spawn(def.Id, p, Quaternion.Euler(0, (float)rng.NextDouble() * 360, 0));
                        break;
                    }
                    break;   // не больше одной попытки логова на зону
                }
            }

            int count = perType.Values.Sum();
            // The report lists each type's count in descending order, with the WC3_Lair_ prefix
            // removed.
            return string.Format("{0} {1} lairs in {2} explored zones: ", apply ? "placed" : "would place",
                count, generated.Count) + string.Join(", ",
                perType.OrderByDescending(kv => kv.Value).Select(kv => string.Format("{0} {1}",
                    kv.Key.Replace("WC3_Lair_", ""), kv.Value)));

            bool OverlapsBase(Vector3 pos)
            {
                // The radius is ceil(70/32) = 3 cells, so a 7×7 block of 32 m cells around the
                // point is searched.
                int r = Mathf.CeilToInt(BaseClearance / 32f);
                int cx = Mathf.FloorToInt(pos.x / 32f);
                int cz = Mathf.FloorToInt(pos.z / 32f);
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                        if (bases.Contains(new Vector2i(cx + dx, cz + dz))) return true;
                return false;
            }
        }

        /// <summary>
        /// The method returns silently when the prefab or its ZNetView is missing.
        /// </summary>
        private static void Spawn(string id, Vector3 pos, Quaternion rot)
        {
            var prefab = ZNetScene.instance.GetPrefab(id);
            var nview = prefab ? prefab.GetComponent<ZNetView>() : null;
            if (!nview) return;

            // рядом с игроком в загруженной области — обычным инстанцированием
            if (ZNetScene.instance.IsAreaReady(pos) && Player.m_localPlayer &&
                Vector3.Distance(Player.m_localPlayer.transform.position, pos) < 120f)
            {
                // The live ground height is used here instead of the generator height that was
                // used for the checks.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                UnityEngine.Object.Instantiate(prefab, pos, rot);
                return;
            }

            // иначе — ZDO в незагруженную зону: прогрузится при заходе игрока
            var zdo = ZDOMan.instance.CreateNewZDO(pos, id.GetStableHashCode());
            zdo.Persistent = nview.m_persistent;
            zdo.Type = nview.m_type;
            zdo.Distant = nview.m_distant;
            zdo.SetPrefab(id.GetStableHashCode());
            zdo.SetRotation(rot);
        }
    }

    public class LairCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "wc3_lairs_populate"; } }
        public override string Help { get { return "WC3: put creep lairs into already explored zones (host). Without 'apply' only counts."; } }
        public override bool IsCheat { get { return false; } }
        public override void Run(string[] args)
        {
            // Only an exact first argument "apply" places lairs; any other argument, or none,
            // gives a count.
            string r = LairPopulate.Run(args.Length > 0 && args[0] == "apply");
            // The console may be absent, so the result is always written to the log as well.
            Console.instance?.Print(r);
            Plugin.Log.LogInfo(r);
        }
    }
}
