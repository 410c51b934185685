// Stand-in for UnityEngine's ParticleSystem and ParticleSystemRenderer (engine stand-in).
// Particles are counted, not drawn: each system keeps its module settings, emits from its rate
// and bursts while playing, ages its particles with the frame loop's time, honours maxParticles,
// and applies its stop action when it finishes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        Edge = 12
    }

    public partial class ParticleSystem : Component
    {
        // Every system that may need stepping; cleaned of destroyed ones as it is walked.
        private static readonly List<ParticleSystem> Live = new List<ParticleSystem>();

        // main
        private float _duration = 5f;
        private bool _loop = true;
        private bool _playOnAwake = true;
        private MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        /// <summary>
        /// Start speed is only stored. The stub keeps no particle positions or velocities, so this
        /// value changes nothing in the simulation, unlike in Unity.
        /// </summary>
        private MinMaxCurve _startSpeed = new MinMaxCurve(5f);
        private int _maxParticles = 1000;
        private float _simulationSpeed = 1f;
        private ParticleSystemStopAction _stopAction;

        // emission
        private float _rateOverTime = 10f;
        private Burst[] _bursts = new Burst[0];

        // shape, collision, sub-emitters
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _shapeAngle = 25f;
        private float _shapeRadius = 1f;
        private Vector3 _shapeRotation;
        private bool _collisionEnabled;
        private bool _subEmittersEnabled;
        private ParticleSystem[] _subEmitterSystems = new ParticleSystem[0];

        // playback
        private bool _playing;
        private bool _emitting;
        private float _time;
        private float _rateCarry;
        private bool[] _burstsFired = new bool[0];
        private List<float> _lives = new List<float>();
        private bool _finishedPending;

        public ParticleSystem()
        {
            Live.Add(this);
        }

        // Activation plays a system set to play on awake, as Unity does.
        protected internal override void OnStandInEnable()
        {
            base.OnStandInEnable();
            if (_playOnAwake && !_playing) Play(false);
        }

        // A deactivated system stops and loses its particles.
        protected internal override void OnStandInDisable()
        {
            base.OnStandInDisable();
            _playing = false;
            _emitting = false;
            _finishedPending = false;
            _lives.Clear();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        // The state a frame of the stand-in leaves: playing until it has finished, and how many
        // particles are alive.
        public bool isPlaying => _playing;
        public int particleCount => _lives.Count;

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.PlaySelf();
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.StopSelf(stopBehavior);
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system._lives.Clear();
        }

        public void Emit(int count)
        {
            if (count <= 0) return;
            Track();
            for (int i = 0; i < count && _lives.Count < _maxParticles; i++) _lives.Add(Sample(_startLifetime));
        }

        private List<ParticleSystem> Family(bool withChildren)
        {
            List<ParticleSystem> family = new List<ParticleSystem>();
            if (withChildren && gameObject != null)
            {
                family.AddRange(gameObject.GetComponentsInChildren<ParticleSystem>(true));
            }
            if (!family.Contains(this)) family.Insert(0, this);
            return family;
        }

        private void PlaySelf()
        {
            Track();
            if (_playing && _emitting) return;
            _playing = true;
            _emitting = true;
            _finishedPending = false;
            _time = 0f;
            _rateCarry = 0f;
            _burstsFired = new bool[_bursts.Length];
        }

        private void StopSelf(ParticleSystemStopBehavior behavior)
        {
            bool wasRunning = _playing || _lives.Count > 0;
            _playing = false;
            _emitting = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) _lives.Clear();
            if (wasRunning) _finishedPending = true;
        }

        private void Track()
        {
            if (!Live.Contains(this)) Live.Add(this);
            EffectDriver.Ensure();
        }

        // One frame of simulation for every system on an active object.
        internal static void StepAll(float deltaTime)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null) Live.RemoveAt(i);
            }
            foreach (ParticleSystem system in Live.ToArray())
            {
                if (system != null && system.gameObject != null && system.gameObject.activeInHierarchy)
                {
                    system.Step(deltaTime);
                }
            }
        }

        private void Step(float deltaTime)
        {
            float dt = deltaTime * _simulationSpeed;
            if (dt <= 0f) return;

            for (int i = _lives.Count - 1; i >= 0; i--)
            {
                _lives[i] -= dt;
                if (_lives[i] <= 0f) _lives.RemoveAt(i);
            }

            if (_playing)
            {
                if (_emitting) EmitOver(_time, _time + dt);
                _time += dt;
                if (_time >= _duration)
                {
                    if (_loop)
                    {
                        _time -= _duration;
                        _burstsFired = new bool[_bursts.Length];
                    }
                    else
                    {
                        _time = _duration;
                        _emitting = false;
                    }
                }
                if (!_emitting && _lives.Count == 0)
                {
                    _playing = false;
                    _finishedPending = true;
                }
            }

            if (_finishedPending && !_playing && _lives.Count == 0)
            {
                _finishedPending = false;
                Finish();
            }
        }

        private void EmitOver(float from, float to)
        {
            _rateCarry += _rateOverTime * (to - from);
            int whole = (int)_rateCarry;
            _rateCarry -= whole;
            Emit(whole);
            for (int b = 0; b < _bursts.Length; b++)
            {
                Burst burst = _bursts[b];
                if (_burstsFired[b] || burst.time >= to) continue;
                _burstsFired[b] = true;
                if (burst.probability >= 1f || Random.value < burst.probability)
                {
                    // Each burst fires at most once per loop here, with no repeat interval or
                    // cycle count, unlike Unity's bursts, which can repeat within a cycle.
                    Emit(Mathf.RoundToInt(Sample(burst.count)));
                }
            }
        }

        private void Finish()
        {
            if (gameObject == null) return;
            switch (_stopAction)
            {
                case ParticleSystemStopAction.Destroy:
                    Destroy(gameObject);
                    break;
                case ParticleSystemStopAction.Disable:
                    gameObject.SetActive(false);
                    break;
                case ParticleSystemStopAction.Callback:
                    gameObject.SendMessage("OnParticleSystemStopped", SendMessageOptions.DontRequireReceiver);
                    break;
            }
        }

        private static float Sample(MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return curve.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return Random.Range(curve.constantMin, curve.constantMax);
                default:
                    // Curve and TwoCurves give the multiplier alone here. Unity evaluates the
                    // curve, or takes a random value between the two curves, and scales the result
                    // by the multiplier.
                    return curve.curveMultiplier;
            }
        }

        // Stand-in for the loader: the bursts a prefab is authored with.
        internal void SetAuthoredBursts(Burst[] bursts)
        {
            _bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            _burstsFired = new bool[_bursts.Length];
        }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode _mode;
            private float _min;
            private float _max;
            private float _multiplier;

            public MinMaxCurve(float constant)
            {
                _mode = ParticleSystemCurveMode.Constant;
                _min = 0f;
                _max = constant;
                _multiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                _mode = ParticleSystemCurveMode.TwoConstants;
                _min = min;
                _max = max;
                _multiplier = 1f;
            }

            public ParticleSystemCurveMode mode { get { return _mode; } set { _mode = value; } }
            public float constant { get { return _max; } set { _max = value; } }
            public float constantMin { get { return _min; } set { _min = value; } }
            public float constantMax { get { return _max; } set { _max = value; } }
            public float curveMultiplier { get { return _multiplier; } set { _multiplier = value; } }
        }

        public struct Burst
        {
            private float _probability;
            private bool _probabilitySet;

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                _probability = 1f;
                _probabilitySet = true;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }

            public float probability
            {
                get { return _probabilitySet ? _probability : 1f; }
                set { _probability = Mathf.Clamp01(value); _probabilitySet = true; }
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            /// <summary>
            /// The stub accepts a new duration while the system is playing. Unity logs an error for
            /// this and leaves the duration unchanged until the system has been stopped.
            /// </summary>
            public float duration { get { return _system._duration; } set { _system._duration = Mathf.Max(0.05f, value); } }
            public bool loop { get { return _system._loop; } set { _system._loop = value; } }
            public bool playOnAwake { get { return _system._playOnAwake; } set { _system._playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return _system._startLifetime; } set { _system._startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return _system._startSpeed; } set { _system._startSpeed = value; } }
            public int maxParticles { get { return _system._maxParticles; } set { _system._maxParticles = Math.Max(0, value); } }
            public float simulationSpeed { get { return _system._simulationSpeed; } set { _system._simulationSpeed = value; } }
            public ParticleSystemStopAction stopAction { get { return _system._stopAction; } set { _system._stopAction = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public float rateOverTimeMultiplier { get { return _system._rateOverTime; } set { _system._rateOverTime = value; } }
            public int burstCount => _system._bursts.Length;

            public Burst GetBurst(int index) => _system._bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                _system._bursts[index] = burst;
            }

            public int GetBursts(Burst[] bursts)
            {
                int count = Math.Min(bursts.Length, _system._bursts.Length);
                Array.Copy(_system._bursts, bursts, count);
                return count;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _system;

            internal ShapeModule(ParticleSystem system)
            {
                _system = system;
            }

            /// <summary>
            /// The shape and collision settings are only stored, since no particle has a position
            /// in the stub. In Unity they decide where particles spawn and whether particles
            /// collide.
            /// </summary>
            public bool enabled { get { return _system._shapeEnabled; } set { _system._shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return _system._shapeType; } set { _system._shapeType = value; } }
            public float angle { get { return _system._shapeAngle; } set { _system._shapeAngle = Mathf.Clamp(value, 0f, 90f); } }
            public float radius { get { return _system._shapeRadius; } set { _system._shapeRadius = Mathf.Max(0f, value); } }
            public Vector3 rotation { get { return _system._shapeRotation; } set { _system._shapeRotation = value; } }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _system;

            internal CollisionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get { return _system._collisionEnabled; } set { _system._collisionEnabled = value; } }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _system;

            internal SubEmittersModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get { return _system._subEmittersEnabled; } set { _system._subEmittersEnabled = value; } }
            public int subEmittersCount => _system._subEmitterSystems.Length;
            public ParticleSystem GetSubEmitterSystem(int index) => _system._subEmitterSystems[index];
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    // Steps every particle system and visual effect once per frame of the frame loop, from one
    // hidden object.
    internal sealed class EffectDriver : MonoBehaviour
    {
        private static EffectDriver _instance;

        internal static void Ensure()
        {
            if (_instance != null) return;
            GameObject holder = new GameObject("StandIn_EffectDriver");
            holder.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<EffectDriver>();
        }

        private void Update()
        {
            ParticleSystem.StepAll(Time.deltaTime);
            VFX.VisualEffect.StepAll(Time.deltaTime);
        }
    }
}
