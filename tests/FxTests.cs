/*
 * Tests the effect builder Fx against a small bundle made in memory, holding one effect with a
 * model layer, two particle emitters, a ribbon and a sound. Each test swaps that bundle in through
 * WithTestBundle and puts the plugin's embedded bundle back afterwards. The tests check how the
 * definition's numbers become particle, trail, sound and lifetime settings. They also check that
 * built prefabs are cached per set of arguments, and how spawned copies fade and remove themselves
 * as game time is stepped.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using WC3Creatures;
using Xunit;

public class FxTests
{
    public FxTests() => TestGame.Ready();

    const string Def = @"{ ""name"": ""testfx"", ""duration"": 2, ""sounds"": [""testfx_boom""],
      ""model"": true, ""materials"": { ""mat0"": { ""alpha"": [[0, 0], [0.2, 1], [1, 0]] } },
      ""emitters"": [ { ""node"": ""sparks"", ""speed"": 200, ""variation"": 0.25, ""latitude"": 30, ""lifespan"": 1, ""rate"": 10,
        ""rateCurve"": [[0, 10], [0.5, 30]], ""visCurve"": [[0, 1], [0.25, 0], [0.75, 1]], ""time"": 0.5, ""rows"": 1, ""cols"": 1,
        ""colors"": [[1,1,1],[1,0,0],[0,0,1]], ""alphas"": [255, 128, 0], ""scaling"": [10, 20, 5] },
        { ""node"": ""burst"", ""lifespan"": 0.5, ""squirt"": 1, ""bursts"": [[0, 40], [0.5, 0.4], [1, 900]], ""rows"": 1, ""cols"": 1,
        ""colors"": [[1,1,1],[1,1,1],[1,1,1]], ""alphas"": [255, 255, 255], ""scaling"": [1, 1, 1] } ],
      ""ribbons"": [ { ""node"": ""tail"", ""above"": 10, ""below"": 20, ""alpha"": 0.8, ""lifespan"": 1.2, ""color"": [1, 0.5, 0], ""filter"": 3 } ] }";

    /// <summary>
    /// The zip is disposed before ToArray so that its directory gets written; leaveOpen keeps the
    /// memory stream usable after that.
    /// </summary>
    static AssetBundle Bundle()
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(zip.CreateEntry("testfx_fx.json").Open())) w.Write(Def);
            zip.CreateEntry("testfx_tex0.png");
            zip.CreateEntry("testfx_boom.wav");
            using (var w = new StreamWriter(zip.CreateEntry("wc3fxm_testfx.prefab").Open())) w.Write("ring: MeshRenderer");
        }
        return AssetBundle.LoadFromMemory(ms.ToArray());
    }

    static void WithTestBundle(System.Action test)
    {
        Fx.Init(Bundle());
        try { test(); }
        finally
        {
            // Reloads the bundle embedded in the plugin assembly, so later tests see the plugin's
            // own effects.
            using var s = typeof(Plugin).Assembly.GetManifestResourceStream("wc3creatures");
            var data = new MemoryStream();
            s.CopyTo(data);
            Fx.Init(AssetBundle.LoadFromMemory(data.ToArray()));
        }
    }

    [Fact]
    public void EffectIsBuiltFromTheBundleCachedAndAOneShotRemovesItself() => WithTestBundle(() =>
    {
        var prefab = Fx.Prefab("testfx", 2f);
        // Prefabs are cached by their arguments: the same name and duration return the same
        // object, while the looping variant is a separate one.
        Assert.Same(prefab, Fx.Prefab("testfx", 2f));
        Assert.NotSame(prefab, Fx.Prefab("testfx", 2f, loop: true));
        var ps = prefab.transform.Find("pe_sparks").GetComponent<ParticleSystem>();
        Assert.Equal((2f, 1f, false), (ps.main.duration, ps.main.startLifetime.constant, ps.main.loop));
        Assert.Equal(3f, ps.main.startSpeed.constantMin, 3);
        Assert.Equal("testfx_tex0", ps.GetComponent<ParticleSystemRenderer>().sharedMaterial.mainTexture.name);
        var trail = prefab.transform.Find("rb_tail").GetComponent<TrailRenderer>();
        Assert.Equal(0.6f, trail.widthMultiplier, 3);
        Assert.Equal(0.8f, trail.startColor.a);
        Assert.Equal("Legacy Shaders/Particles/Additive", trail.sharedMaterial.shader.name);
        Assert.Equal("testfx_boom", prefab.transform.Find("sfx").GetComponent<ZSFX>().m_audioClips.Single().name);
        Assert.Equal(3.5f, prefab.GetComponent<WC3FxLife>().life, 3);

        var once = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        var looping = Object.Instantiate(Fx.Prefab("testfx", 2f, loop: true), Vector3.zero, Quaternion.identity);
        // Timeline: at 0.2 s the sparks are emitting; at 2.2 s the two-second duration is over and
        // alpha holds its last key; at 3.8 s the copy's 3.5 s life has passed, so the one-shot is
        // gone while the looping copy stays until destroyed by hand.
        TestGame.Step(0.2f);
        Assert.True(once.transform.Find("pe_sparks").GetComponent<ParticleSystem>().particleCount > 0);
        // the model layer's alpha track drives the copy's own material: rising early, then held
        // at its last key (0) once the one-shot's duration is over
        var ring = once.transform.Find("model/ring").GetComponent<MeshRenderer>();
        Assert.InRange(ring.sharedMaterial.GetColor("_TintColor").a, 0.01f, 0.49f);
        // The prefab's material stays at 0.5, so animating the copy left the prefab's material
        // untouched.
        Assert.Equal(0.5f, prefab.transform.Find("model/ring").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_TintColor").a);
        TestGame.Step(2f);
        Assert.Equal(0f, ring.sharedMaterial.GetColor("_TintColor").a);
        TestGame.Step(1.6f);
        Assert.False(once);
        Assert.True(looping);
        Object.Destroy(looping);
    });

    [Fact]
    public void SquirtFiresCappedBurstsAndTheRateStepsAndIsGatedByVisibility() => WithTestBundle(() =>
    {
        var prefab = Fx.Prefab("testfx", 1f, sound: false);
        Assert.Null(prefab.transform.Find("sfx"));
        var burst = prefab.transform.Find("pe_burst").GetComponent<ParticleSystem>().emission;
        Assert.Equal(0f, burst.rateOverTime.constant);
        // Of the three defined bursts only two remain: 40 particles, and 900 capped to 500; the
        // burst of 0.4 is dropped.
        Assert.Equal(new[] { (0f, (short)40), (2f, (short)500) }, Enumerable.Range(0, burst.burstCount).Select(i => (burst.GetBurst(i).time, burst.GetBurst(i).count)));
        var rate = prefab.transform.Find("pe_sparks").GetComponent<ParticleSystem>().emission.rateOverTime.curve;
        // The rate steps rather than interpolates: 10 holds until the 0.5 key, then 30. The
        // visibility curve is 0 from 0.25 to 0.75, so the rate is also 0 at 0.3 and 0.6.
        Assert.Equal(10f, rate.Evaluate(0.1f));
        Assert.Equal(0f, rate.Evaluate(0.3f));
        Assert.Equal(0f, rate.Evaluate(0.6f));
        Assert.Equal(30f, rate.Evaluate(0.8f));
    });
}
