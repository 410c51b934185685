// Stand-in for UnityEngine.VFX (engine stand-in): VisualEffectAsset lists the properties a graph
// exposes (with their types and default values) and how fast it spawns; VisualEffect keeps the
// per-instance overrides, play state and play rate, and counts the particles its graph would have
// alive, stepped by the frame loop.
using System;
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public struct VFXExposedProperty
    {
        public string name;
        public Type type;
    }

    public partial class VisualEffectAsset : Object
    {
        internal readonly List<VFXExposedProperty> Exposed = new List<VFXExposedProperty>();
        internal readonly Dictionary<int, object> Defaults = new Dictionary<int, object>();

        // The graph's spawn: particles per second while playing, each living this many seconds.
        internal float SpawnRate;
        internal float Lifetime = 1f;
        internal int Capacity = 1000;

        public void GetExposedProperties(List<VFXExposedProperty> exposedProperties)
        {
            exposedProperties.Clear();
            exposedProperties.AddRange(Exposed);
        }

        internal void Expose(string propertyName, Type type, object defaultValue)
        {
            Exposed.Add(new VFXExposedProperty { name = propertyName, type = type });
            Defaults[Shader.PropertyToID(propertyName)] = defaultValue;
        }

        internal Type TypeOf(int nameID)
        {
            string propertyName = Shader.NameOf(nameID);
            foreach (VFXExposedProperty property in Exposed)
            {
                if (property.name == propertyName) return property.type;
            }
            return null;
        }
    }

    public partial class VisualEffect : Behaviour
    {
        private static readonly List<VisualEffect> Live = new List<VisualEffect>();

        private Dictionary<int, Vector4> _overrides = new Dictionary<int, Vector4>();
        private List<float> _lives = new List<float>();
        private bool _spawning = true;
        private float _spawnCarry;

        public VisualEffect()
        {
            Live.Add(this);
        }

        // A graph restarts each time it is enabled, as Unity's initial play event does.
        protected internal override void OnStandInEnable()
        {
            base.OnStandInEnable();
            Reinit();
            EffectDriver.Ensure();
        }

        protected internal override void OnStandInDisable()
        {
            base.OnStandInDisable();
            _lives.Clear();
        }

        public VisualEffectAsset visualEffectAsset { get; set; }
        public bool pause { get; set; }
        public float playRate { get; set; } = 1f;

        public int aliveParticleCount => _lives.Count;
        public bool culled => !isActiveAndEnabled;

        public void Play()
        {
            _spawning = true;
            EffectDriver.Ensure();
        }

        public void Stop()
        {
            _spawning = false;
        }

        public void Reinit()
        {
            _lives.Clear();
            _spawnCarry = 0f;
            _spawning = true;
        }

        public void Simulate(float stepDeltaTime, uint stepCount = 1)
        {
            for (uint i = 0; i < stepCount; i++) Step(stepDeltaTime);
        }

        public bool HasVector4(int nameID) => visualEffectAsset != null && visualEffectAsset.TypeOf(nameID) == typeof(Vector4);

        public Vector4 GetVector4(int nameID)
        {
            if (_overrides.TryGetValue(nameID, out Vector4 own)) return own;
            return visualEffectAsset != null && visualEffectAsset.Defaults.TryGetValue(nameID, out object authored) && authored is Vector4 asset
                ? asset
                : default(Vector4);
        }

        // Like Unity, a value for a property the graph does not expose is dropped.
        public void SetVector4(int nameID, Vector4 v)
        {
            if (HasVector4(nameID)) _overrides[nameID] = v;
        }

        // Drops the instance's value so the asset's own applies again.
        public void ResetOverride(int nameID) => _overrides.Remove(nameID);

        internal static void StepAll(float deltaTime)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (Live[i] == null) Live.RemoveAt(i);
            }
            foreach (VisualEffect effect in Live.ToArray())
            {
                if (effect != null && effect.isActiveAndEnabled && !effect.pause) effect.Step(deltaTime);
            }
        }

        private void Step(float deltaTime)
        {
            float dt = deltaTime * playRate;
            if (dt <= 0f || visualEffectAsset == null) return;
            for (int i = _lives.Count - 1; i >= 0; i--)
            {
                _lives[i] -= dt;
                if (_lives[i] <= 0f) _lives.RemoveAt(i);
            }
            if (!_spawning) return;
            _spawnCarry += visualEffectAsset.SpawnRate * dt;
            int whole = (int)_spawnCarry;
            _spawnCarry -= whole;
            for (int i = 0; i < whole && _lives.Count < visualEffectAsset.Capacity; i++) _lives.Add(visualEffectAsset.Lifetime);
        }
    }
}
