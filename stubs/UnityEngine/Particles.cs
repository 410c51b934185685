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

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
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
        private MinMaxCurve _startSpeed = new MinMaxCurve(5f);
        private MinMaxCurve _startSize = new MinMaxCurve(1f);
        private int _maxParticles = 1000;
        private float _simulationSpeed = 1f;
        private ParticleSystemStopAction _stopAction;
        private ParticleSystemSimulationSpace _simulationSpace;

        // emission
        private bool _emissionEnabled = true;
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
        private bool _paused;
        private bool _emitting;
        private float _time;
        private float _rateCarry;
        private int[] _burstCycles = new int[0];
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

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => _playing && !_paused;
        public bool isPaused => _paused;
        public bool isEmitting => _playing && !_paused && _emitting;
        public bool isStopped => !_playing && !_paused && _lives.Count == 0;
        public int particleCount => _lives.Count;
        public float time => _time;

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                if (system._playing || system._lives.Count > 0) return true;
            }
            return false;
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.PlaySelf();
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren)) system.StopSelf(stopBehavior);
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                if (system._playing) system._paused = true;
            }
        }

        public void Clear() => Clear(true);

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

        // Advances the system (and its children) by t seconds, as if that time had played.
        public void Simulate(float t) => Simulate(t, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true);

        public void Simulate(float t, bool withChildren, bool restart)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                if (restart)
                {
                    system._lives.Clear();
                    system._playing = false;
                    system._paused = false;
                    system.PlaySelf();
                }
                system.Step(t);
                system._paused = true;
            }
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
            if (_paused)
            {
                _paused = false;
                return;
            }
            if (_playing && _emitting) return;
            _playing = true;
            _emitting = true;
            _finishedPending = false;
            _time = 0f;
            _rateCarry = 0f;
            _burstCycles = new int[_bursts.Length];
        }

        private void StopSelf(ParticleSystemStopBehavior behavior)
        {
            bool wasRunning = _playing || _lives.Count > 0;
            _playing = false;
            _paused = false;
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
            if (_paused) return;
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
                        _burstCycles = new int[_bursts.Length];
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
            if (!_emissionEnabled) return;
            _rateCarry += _rateOverTime * (to - from);
            int whole = (int)_rateCarry;
            _rateCarry -= whole;
            Emit(whole);
            for (int b = 0; b < _bursts.Length; b++)
            {
                Burst burst = _bursts[b];
                int cycles = burst.cycleCount <= 0 ? 1 : burst.cycleCount;
                while (_burstCycles[b] < cycles)
                {
                    float at = burst.time + _burstCycles[b] * burst.repeatInterval;
                    if (at >= to) break;
                    _burstCycles[b]++;
                    if (burst.probability >= 1f || Random.value < burst.probability)
                    {
                        Emit(Mathf.RoundToInt(Sample(burst.count)));
                    }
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
                    return curve.curveMultiplier;
            }
        }

        // Stand-in for the loader: the bursts a prefab is authored with.
        internal void SetAuthoredBursts(Burst[] bursts)
        {
            _bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            _burstCycles = new int[_bursts.Length];
        }

        internal void SetAuthoredSubEmitters(ParticleSystem[] systems)
        {
            _subEmitterSystems = systems != null ? (ParticleSystem[])systems.Clone() : new ParticleSystem[0];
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

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Burst
        {
            private float _probability;
            private bool _probabilitySet;

            public Burst(float time, short count)
                : this(time, new MinMaxCurve(count))
            {
            }

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                _probability = 1f;
                _probabilitySet = true;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }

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

            public float duration { get { return _system._duration; } set { _system._duration = Mathf.Max(0.05f, value); } }
            public bool loop { get { return _system._loop; } set { _system._loop = value; } }
            public bool playOnAwake { get { return _system._playOnAwake; } set { _system._playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return _system._startLifetime; } set { _system._startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return _system._startSpeed; } set { _system._startSpeed = value; } }
            public MinMaxCurve startSize { get { return _system._startSize; } set { _system._startSize = value; } }
            public int maxParticles { get { return _system._maxParticles; } set { _system._maxParticles = Math.Max(0, value); } }
            public float simulationSpeed { get { return _system._simulationSpeed; } set { _system._simulationSpeed = value; } }
            public ParticleSystemStopAction stopAction { get { return _system._stopAction; } set { _system._stopAction = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return _system._simulationSpace; } set { _system._simulationSpace = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get { return _system._emissionEnabled; } set { _system._emissionEnabled = value; } }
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
