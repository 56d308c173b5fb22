// Stand-in for the game engine (UnityEngine): the particle system as stored settings, with a plain
// count of live particles (rate over the duration, bursts, lifetime) so that playing shows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Particle systems reduced to stored module settings plus a list of particle ages, which
    /// Update ages, culls at the start lifetime and refills from the rate and bursts over a looping
    /// or one-shot duration, so that particleCount and isPlaying change as the system plays.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f, sortingFudge;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
            public float Evaluate(float time) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => (constantMin + constantMax) * 0.5f,
                ParticleSystemCurveMode.Curve => curve.Evaluate(time) * curveMultiplier,
                _ => constant,
            };
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public class MainModule
        {
            public float duration = 5f, gravityModifier;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles = 1000;
        }
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            internal Burst[] m_bursts = new Burst[0];
            public void SetBursts(Burst[] bursts) => m_bursts = bursts;
            public int burstCount => m_bursts.Length;
            public Burst GetBurst(int i) => m_bursts[i];
        }
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, arc = 360f, angle = 25f;
            public Vector3 rotation;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class TextureSheetAnimationModule
        {
            public bool enabled;
            public ParticleSystemAnimationMode mode;
            public int numTilesX = 1, numTilesY = 1;
            public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime;
        }

        [SerializeField] MainModule m_main = new MainModule();
        [SerializeField] EmissionModule m_emission = new EmissionModule();
        [SerializeField] ShapeModule m_shape = new ShapeModule();
        [SerializeField] ColorOverLifetimeModule m_col = new ColorOverLifetimeModule();
        [SerializeField] SizeOverLifetimeModule m_size = new SizeOverLifetimeModule();
        [SerializeField] TextureSheetAnimationModule m_tsa = new TextureSheetAnimationModule();
        public MainModule main => m_main;
        public EmissionModule emission => m_emission;
        public ShapeModule shape => m_shape;
        public ColorOverLifetimeModule colorOverLifetime => m_col;
        public SizeOverLifetimeModule sizeOverLifetime => m_size;
        public TextureSheetAnimationModule textureSheetAnimation => m_tsa;

        bool m_playing;
        float m_time, m_pending;
        readonly List<float> m_ages = new List<float>();

        public bool isPlaying => m_playing;
        public int particleCount => m_ages.Count;

        /// <summary>
        /// Unity's Play also starts child systems by default (withChildren is true), but this one
        /// starts only itself and sets its time back to zero.
        /// </summary>
        public void Play() { m_playing = true; m_time = 0; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.m_playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_ages.Clear();
            }
        }

        void Awake() { if (m_main.playOnAwake) Play(); }

        void Update()
        {
            // Every particle lives for startLifetime.Evaluate(0), so a TwoConstants lifetime gives
            // all of them the midpoint, where Unity picks a random value between the two constants
            // for each particle.
            float dt = Time.deltaTime, life = m_main.startLifetime.Evaluate(0);
            for (int i = m_ages.Count - 1; i >= 0; i--)
                if ((m_ages[i] += dt) >= life) m_ages.RemoveAt(i);
            if (!m_playing || !m_emission.enabled) return;
            float t0 = m_time, dur = Math.Max(0.0001f, m_main.duration);
            m_time += dt;
            // the rate curve runs over the normalised duration
            m_pending += m_emission.rateOverTime.Evaluate(Math.Min(t0, dur) / dur) * dt;
            int n = (int)m_pending;
            m_pending -= n;
            n += m_emission.m_bursts.Where(b => b.time >= t0 && b.time < m_time).Sum(b => b.count);
            for (int i = 0; i < n && m_ages.Count < m_main.maxParticles; i++) m_ages.Add(0f);
            if (m_time >= dur)
            {
                if (m_main.loop) m_time -= dur;
                else m_playing = false;
            }
        }
    }
}
