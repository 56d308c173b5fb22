/*
 * Drives creatures through dev console commands sent with TestGame.Dev and checks both the printed
 * replies and the live game objects: spawning, reloading definitions, placing lairs, altar
 * offerings, staff spells, the photo camera, the damage log and corpses. Each fact ends with
 * wc3clear so the next one finds only its own spawns through Nearest.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using WC3Creatures;
using Xunit;

public class WorldTests
{
    public WorldTests() => TestGame.Ready();

    /// <summary>
    /// Spawned instances carry Unity's "(Clone)" suffix; the one closest to the local player wins,
    /// and First throws when none is alive.
    /// </summary>
    static Character Nearest(string id) => Character.GetAllCharacters().Where(c => c.name == id + "(Clone)")
        .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).First();

    [Fact]
    public void LookingCommandReportsASpawnedCreature()
    {
        var said = TestGame.Dev("wc3spawn WC3_Ghoul 5 2 passive", "wc3state 30");
        Assert.Contains("spawned WC3_Ghoul", said);
        // The reply shows distance to one decimal, here between 5.0 and 5.9, full health and the
        // requested level 2.
        Assert.Matches(@"WC3_Ghoul d=5\.\d hp=160/160 lvl=2", said);
        TestGame.Dev("wc3clear");
    }

    [Fact]
    public void ReloadUpdatesLiveCreaturesAndRangesDoNotCompound()
    {
        TestGame.Dev("wc3spawn WC3_SkeletalMage 8 1 passive");
        // A changed copy of the source definitions goes beside the plugin: mage health 120 becomes
        // 300 and AttackRangeMul 1.5 becomes 2.
        File.WriteAllText(TestGame.BesidePlugin, File.ReadAllText("../../../../src/creatures.json")
            .Replace("\"Health\": 120", "\"Health\": 300").Replace("\"AttackRangeMul\": 1.5", "\"AttackRangeMul\": 2"));
        try
        {
            // Reloading twice proves the multiplier starts from the base ranges: the expected 4
            // and 3.6 would become 8 and 7.2 if the second reload doubled already doubled values.
            var said = TestGame.Dev("wc3reload", "wc3reload", "wc3hp");
            Assert.Contains("reloaded 3 defs from " + TestGame.BesidePlugin + ", 1 live creatures updated", said);
            Assert.Equal(300f, Nearest("WC3_SkeletalMage").GetMaxHealth());
            var attack = TestGame.Prefab("WC3_SkeletalMage_attack").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((4f, 3.6f), (attack.m_aiAttackRange, attack.m_attack.m_attackRange));
        }
        finally
        {
            // Runs even after a failed assert, so the file is gone and a reload restores the
            // source definitions for later facts.
            File.Delete(TestGame.BesidePlugin);
            TestGame.Dev("wc3reload", "wc3clear");
        }
    }

    [Fact]
    public void LairPopulateCountsThenPlacesAtTheSameSpotsOnlyForTheHost()
    {
        TestGame.Dev("wc3pos 900 0 300");
        TestGame.Step(0.5f);
        string count = TestGame.Printed(() => Console.instance.TryRunCommand("wc3_lairs_populate"));
        string apply = TestGame.Printed(() => Console.instance.TryRunCommand("wc3_lairs_populate apply"));
        // The count-only run reports how many lairs apply will place; the same number must then be
        // placed and listed by wc3lairs.
        int n = int.Parse(Regex.Match(count, @"would place (\d+) lairs").Groups[1].Value);
        Assert.True(n > 0);
        Assert.Contains($"placed {n} lairs", apply);
        Assert.Contains($"lairs {n}", TestGame.Dev("wc3lairs"));
        // A second count finds nothing left to place at those spots.
        Assert.Contains("would place 0 lairs", TestGame.Printed(() => Console.instance.TryRunCommand("wc3_lairs_populate")));
        var net = ZNet.instance;
        // Without a ZNet instance the command refuses apply as a non-host; the instance is put
        // back right after.
        ZNet.instance = null;
        Assert.Contains("only the host", TestGame.Printed(() => Console.instance.TryRunCommand("wc3_lairs_populate apply")));
        ZNet.instance = net;
        TestGame.Dev("wc3pos -900 0 -300", "wc3clear");
    }

    [Fact]
    public void ActingCommandsSummonTheBossHitALairAndCastAStaffsSpell()
    {
        // Replacing ": True" keeps that boolean out of the check; three mage trophies offered at
        // the altar must bring a Lich.
        Assert.Contains("offered 3 x WC3_Trophy_SkeletalMage", TestGame.Dev("wc3spawn WC3_Altar_Lich 6", "wc3offer").Replace(": True", " OK"));
        Assert.Contains(Character.GetAllCharacters(), c => c.name == "WC3_Lich(Clone)");
        // A 40 hit takes the graveyard lair from 300 to 260.
        Assert.Contains("hp 260/300", TestGame.Dev("wc3spawn WC3_Lair_Graveyard 10", "wc3hit 40"));
        TestGame.Dev("wc3clear");
        TestGame.Dev("wc3spawn WC3_Ghoul 6 1 passive", "wc3face", "wc3equip WC3_Staff_Fire", "wc3swing");
        Assert.Contains(TestGame.Live<Projectile>(), p => p.name == "SB_Fireball_proj(Clone)");
        TestGame.Step(1f);
        // One second lets the fireball land; the ghoul ends at 20 health.
        Assert.Equal(20f, Nearest("WC3_Ghoul").GetHealth());
        TestGame.Dev("wc3clear");
    }

    [Fact]
    public void PhotoCameraFramesTheNearestWc3CreatureUntilOff()
    {
        TestGame.Dev("wc3spawn WC3_Ghoul 10 1 passive", "wc3cam");
        TestGame.Step(0.1f);
        var cam = GameCamera.instance.transform;
        var ghoul = Nearest("WC3_Ghoul").transform.position;
        Assert.True(Vector3.Distance(cam.position, ghoul) < 6f);
        // A dot above 0.9 means the camera looks within about 26 degrees of the ghoul.
        Assert.True(Vector3.Dot(cam.forward, (ghoul - cam.position).normalized) > 0.9f);
        TestGame.Dev("wc3cam off");
        TestGame.Step(0.1f);
        Assert.True(Vector3.Distance(cam.position, Player.m_localPlayer.transform.position) < 5f);
        TestGame.Dev("wc3clear");
    }

    [Fact]
    public void DamageLogRecordsWc3AttackersOnly()
    {
        TestGame.Dev("wc3dmg clear", "wc3spawn WC3_Ghoul 4 1 passive", "wc3spawn Skeleton 4 1 passive");
        foreach (var attacker in new[] { Nearest("WC3_Ghoul"), Nearest("Skeleton") })
        {
            var hit = new HitData();
            // The small frost part does not change the entry: it stays tagged fire with 12 for
            // both avg and max.
            hit.m_damage.m_fire = 12; hit.m_damage.m_frost = 0.4f;
            hit.SetAttacker(attacker);
            // Both attackers hit the player, but only the WC3 ghoul may appear in the log.
            Player.m_localPlayer.Damage(hit);
        }
        Assert.Contains("WC3_Ghoul [fire]: hits 1, avg 12, max 12", TestGame.Dev("wc3dmg"));
        Assert.Matches(@"t=[\d.]+ WC3_Ghoul -> Player \[fire\] 12", TestGame.Dev("wc3dmg detail 1"));
        Assert.Contains("no WC3 hits recorded", TestGame.Dev("wc3dmg clear", "wc3dmg"));
        ZNetScene.instance.Destroy(Nearest("Skeleton").gameObject);
        TestGame.Dev("wc3clear");
    }

    [Fact]
    public void KilledCreatureLeavesACorpseThatSinksAndGoes()
    {
        TestGame.Dev("wc3spawn WC3_SkeletalMage 5 1 passive");
        var hit = new HitData();
        // 1000 blunt far exceeds the mage's 120 health from the source definitions, so it dies.
        hit.m_damage.m_blunt = 1000;
        Nearest("WC3_SkeletalMage").Damage(hit);
        TestGame.Step(0.1f);
        var corpse = TestGame.Live<WC3Corpse>().Single();
        float y = corpse.transform.position.y;
        TestGame.Step(10f);
        Assert.True(corpse.transform.position.y < y - 0.3f);
        TestGame.Step(3f);
        // Unity's bool check turns false once the corpse object is destroyed, about 13 seconds
        // after the kill.
        Assert.False(corpse);
    }
}
