// Stand-in for UnityEngine's AssetBundle (engine stand-in). A bundle file here is a plain JSON
// placeholder, not Unity's archive format:
//
//   { "assets": [ { "path": "assets/bloodfx/decals/wall_a.prefab", "type": "GameObject", ... }, ... ] }
//
// Asset types and their keys:
//   Material          "shader" (name), "renderQueue", "floats"/"colors" (property -> value;
//                     every property listed is one the shader declares), "keywords" [names]
//   AudioClip         "length" (seconds), "frequency", "channels" (a silent clip)
//   Texture2D         "width", "height"
//   Mesh              "shape": "cube" (unit cube) or "empty"
//   VisualEffectAsset "exposed": [ { "name", "type" (float|Vector4), "value" } ],
//                     "spawnRate" (particles/s), "lifetime" (s), "capacity"
//   GameObject        "root": a node { "name", "active", "layer", "tag", "position", "rotation" (Euler
//                     degrees), "scale", "components": [ { "type": TypeName, member: value, ... } ],
//                     "children": [ nodes ] }
// Component members are set by name (public properties or fields; "main.duration" reaches into a
// particle module; "emission.bursts" lists [ { "time", "count", "probability" } ]). A string value
// "@Name" refers to another asset of the same bundle. Vectors, colours and quaternions are arrays.
//
// Each asset is built once per loaded bundle, on first load. Prefabs are kept under a hidden,
// inactive holder, so they act as templates: they never run, and Instantiate copies them into the
// scene active.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine.VFX;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();

        private readonly string _path;
        private readonly List<Entry> _entries = new List<Entry>();
        private GameObject _holder;

        private sealed class Entry
        {
            internal string Path;
            internal string ShortName;
            internal string Type;
            internal JsonElement Data;
            internal Object Asset;
            internal bool Built;
        }

        private AssetBundle(string path)
        {
            _path = path;
            name = System.IO.Path.GetFileName(path);
        }

        public static AssetBundle LoadFromFile(string path)
        {
            string full;
            try
            {
                full = System.IO.Path.GetFullPath(path);
            }
            catch (Exception)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            if (!File.Exists(full))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            foreach (AssetBundle other in Loaded)
            {
                // Unity spots a repeat by the bundle's contents, so a copy of an already loaded
                // bundle fails even from another path. Here only the same full path is refused.
                if (string.Equals(other._path, full, StringComparison.Ordinal))
                {
                    Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }

            AssetBundle bundle = new AssetBundle(full);
            try
            {
                // Only the three exception kinds caught below become a logged error and null. Any
                // other failure while reading, such as an IOException, reaches the caller, whereas
                // Unity's LoadFromFile logs and returns null.
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(full)))
                {
                    foreach (JsonElement asset in document.RootElement.GetProperty("assets").EnumerateArray())
                    {
                        string assetPath = asset.GetProperty("path").GetString();
                        bundle._entries.Add(new Entry
                        {
                            Path = assetPath.ToLowerInvariant(),
                            ShortName = System.IO.Path.GetFileNameWithoutExtension(assetPath),
                            Type = asset.GetProperty("type").GetString(),
                            Data = asset.Clone()
                        });
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
                Debug.LogError($"Failed to read data for the AssetBundle '{path}'. ({e.Message})");
                return null;
            }
            Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return Loaded.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            string[] names = new string[_entries.Count];
            for (int i = 0; i < names.Length; i++) names[i] = _entries[i].Path;
            return names;
        }

        public bool Contains(string name) => Find(name, typeof(Object)) != null;

        public T LoadAsset<T>(string name) where T : Object
        {
            // Unity also throws an ArgumentException for an empty name. Here an empty name skips
            // that check and simply finds no asset.
            if (name == null) throw new NullReferenceException("The input asset name cannot be null.");
            Entry entry = Find(name, typeof(T));
            return entry != null ? (T)Build(entry) : null;
        }

        // A full path or the bare file name, either case; the asset's type must fit.
        private Entry Find(string name, Type type)
        {
            foreach (Entry entry in _entries)
            {
                bool named = string.Equals(entry.Path, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.ShortName, name, StringComparison.OrdinalIgnoreCase);
                if (named && type.IsAssignableFrom(TypeOfEntry(entry))) return entry;
            }
            return null;
        }

        private static Type TypeOfEntry(Entry entry)
        {
            switch (entry.Type)
            {
                case "GameObject": return typeof(GameObject);
                case "Material": return typeof(Material);
                case "AudioClip": return typeof(AudioClip);
                case "Texture2D": return typeof(Texture2D);
                case "Mesh": return typeof(Mesh);
                case "VisualEffectAsset": return typeof(VisualEffectAsset);
                default: return typeof(void);
            }
        }

        private Object Build(Entry entry)
        {
            if (entry.Built) return entry.Asset;
            entry.Built = true;
            JsonElement data = entry.Data;
            switch (entry.Type)
            {
                case "Material":
                    entry.Asset = BuildMaterial(entry.ShortName, data);
                    break;
                case "AudioClip":
                    float length = Number(data, "length", 1f);
                    int frequency = (int)Number(data, "frequency", 44100f);
                    entry.Asset = AudioClip.Create(entry.ShortName, Mathf.RoundToInt(length * frequency), (int)Number(data, "channels", 1f), frequency, false);
                    break;
                case "Texture2D":
                    entry.Asset = new Texture2D((int)Number(data, "width", 4f), (int)Number(data, "height", 4f)) { name = entry.ShortName };
                    break;
                case "Mesh":
                    entry.Asset = Text(data, "shape") == "cube" ? Mesh.UnitCube(entry.ShortName) : new Mesh { name = entry.ShortName };
                    break;
                case "VisualEffectAsset":
                    entry.Asset = BuildGraph(entry.ShortName, data);
                    break;
                case "GameObject":
                    // A prefab root that Unity loads has no parent. This root is a scene object
                    // parented to the holder, so its transform.parent is the holder and its
                    // activeInHierarchy is false.
                    GameObject prefab = BuildNode(data.GetProperty("root"), Holder());
                    entry.Asset = prefab;
                    break;
            }
            return entry.Asset;
        }

        private Transform Holder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("StandIn_AssetBundle_" + name);
                _holder.hideFlags = HideFlags.HideAndDontSave;
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }
            return _holder.transform;
        }

        // Every property a material lists is one its shader declares; the first value seen for it
        // becomes the shader's default.
        private static Material BuildMaterial(string assetName, JsonElement data)
        {
            Shader shader = Shader.Find(Text(data, "shader") ?? "Standard");
            Material material = new Material(shader) { name = assetName };
            if (data.TryGetProperty("renderQueue", out JsonElement queue)) material.renderQueue = queue.GetInt32();
            if (data.TryGetProperty("floats", out JsonElement floats))
            {
                foreach (JsonProperty p in floats.EnumerateObject())
                {
                    int id = Shader.PropertyToID(p.Name);
                    float value = p.Value.GetSingle();
                    shader.Declared.TryAdd(id, value);
                    material.SetFloat(id, value);
                }
            }
            if (data.TryGetProperty("colors", out JsonElement colors))
            {
                foreach (JsonProperty p in colors.EnumerateObject())
                {
                    int id = Shader.PropertyToID(p.Name);
                    Color value = (Color)Convert(p.Value, typeof(Color), null);
                    shader.Declared.TryAdd(id, value);
                    material.SetColor(id, value);
                }
            }
            if (data.TryGetProperty("keywords", out JsonElement keywords))
            {
                foreach (JsonElement keyword in keywords.EnumerateArray()) material.EnableKeyword(keyword.GetString());
            }
            return material;
        }

        private static VisualEffectAsset BuildGraph(string assetName, JsonElement data)
        {
            VisualEffectAsset graph = new VisualEffectAsset { name = assetName };
            graph.SpawnRate = Number(data, "spawnRate", 0f);
            graph.Lifetime = Number(data, "lifetime", 1f);
            graph.Capacity = (int)Number(data, "capacity", 1000f);
            if (data.TryGetProperty("exposed", out JsonElement exposed))
            {
                foreach (JsonElement property in exposed.EnumerateArray())
                {
                    Type type = GraphType(Text(property, "type"));
                    object value = property.TryGetProperty("value", out JsonElement v)
                        ? Convert(v, type, null)
                        : Activator.CreateInstance(type);
                    graph.Expose(Text(property, "name"), type, value);
                }
            }
            return graph;
        }

        private static Type GraphType(string type)
        {
            switch (type)
            {
                case "float": return typeof(float);
                case "Vector4": return typeof(Vector4);
                default: throw new InvalidOperationException("unknown exposed property type '" + type + "'");
            }
        }

        private GameObject BuildNode(JsonElement node, Transform parent)
        {
            GameObject go = new GameObject(Text(node, "name") ?? "GameObject");
            go.transform.SetParent(parent, false);
            if (node.TryGetProperty("active", out JsonElement active) && !active.GetBoolean()) go.SetActive(false);
            if (node.TryGetProperty("layer", out JsonElement layer)) go.layer = layer.GetInt32();
            if (node.TryGetProperty("tag", out JsonElement tag)) go.tag = tag.GetString();
            if (node.TryGetProperty("position", out JsonElement position)) go.transform.localPosition = (Vector3)Convert(position, typeof(Vector3), null);
            if (node.TryGetProperty("rotation", out JsonElement rotation)) go.transform.localRotation = (Quaternion)Convert(rotation, typeof(Quaternion), null);
            if (node.TryGetProperty("scale", out JsonElement scale)) go.transform.localScale = (Vector3)Convert(scale, typeof(Vector3), null);
            if (node.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonElement child in children.EnumerateArray()) BuildNode(child, go.transform);
            }
            if (node.TryGetProperty("components", out JsonElement components))
            {
                foreach (JsonElement component in components.EnumerateArray()) AddComponent(go, component);
            }
            return go;
        }

        private void AddComponent(GameObject go, JsonElement data)
        {
            string typeName = Text(data, "type");
            Type type = ComponentType(typeName);
            if (type == null) throw new InvalidOperationException("unknown component type '" + typeName + "'");
            Component component = type == typeof(Transform) ? go.transform : go.AddComponent(type);
            foreach (JsonProperty member in data.EnumerateObject())
            {
                if (member.Name == "type") continue;
                if (member.Name == "emission.bursts" && component is ParticleSystem system)
                {
                    List<ParticleSystem.Burst> bursts = new List<ParticleSystem.Burst>();
                    foreach (JsonElement b in member.Value.EnumerateArray())
                    {
                        ParticleSystem.Burst burst = new ParticleSystem.Burst(Number(b, "time", 0f), new ParticleSystem.MinMaxCurve(Number(b, "count", 30f)));
                        burst.probability = Number(b, "probability", 1f);
                        bursts.Add(burst);
                    }
                    system.SetAuthoredBursts(bursts.ToArray());
                    continue;
                }
                SetMember(component, member.Name, member.Value);
            }
        }

        private static Type ComponentType(string typeName)
        {
            foreach (Type type in typeof(AssetBundle).Assembly.GetTypes())
            {
                if ((type.Name == typeName || type.FullName == typeName) && typeof(Component).IsAssignableFrom(type)) return type;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName, false);
                if (type != null && typeof(Component).IsAssignableFrom(type)) return type;
            }
            return null;
        }

        // Sets a public property or field; "module.member" writes through a particle module.
        private void SetMember(object target, string path, JsonElement value)
        {
            int dot = path.IndexOf('.');
            if (dot > 0)
            {
                object module = Read(target, path.Substring(0, dot));
                SetMember(module, path.Substring(dot + 1), value);
                return;
            }
            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                property.SetValue(target, Convert(value, property.PropertyType, this));
                return;
            }
            FieldInfo field = type.GetField(path, BindingFlags.Public | BindingFlags.Instance);
            if (field != null)
            {
                field.SetValue(target, Convert(value, field.FieldType, this));
                return;
            }
            throw new InvalidOperationException($"{type.Name} has no settable member '{path}'");
        }

        private static object Read(object target, string member)
        {
            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
            if (property != null) return property.GetValue(target);
            FieldInfo field = type.GetField(member, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) return field.GetValue(target);
            throw new InvalidOperationException($"{type.Name} has no member '{member}'");
        }

        private static object Convert(JsonElement value, Type type, AssetBundle bundle)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value.ValueKind == JsonValueKind.Null) return null;
                string reference = value.GetString();
                if (bundle == null || reference == null || !reference.StartsWith("@", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("an asset reference must be \"@Name\", not '" + reference + "'");
                }
                Entry entry = bundle.Find(reference.Substring(1), type);
                if (entry == null) throw new InvalidOperationException($"no {type.Name} asset '{reference.Substring(1)}' in the bundle");
                return bundle.Build(entry);
            }
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                Array array = Array.CreateInstance(element, value.GetArrayLength());
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray()) array.SetValue(Convert(item, element, bundle), index++);
                return array;
            }
            if (type.IsEnum)
            {
                return value.ValueKind == JsonValueKind.String
                    ? Enum.Parse(type, value.GetString())
                    : Enum.ToObject(type, value.GetInt64());
            }
            if (type == typeof(string)) return value.GetString();
            if (type == typeof(bool)) return value.GetBoolean();
            if (type == typeof(float)) return value.GetSingle();
            if (type == typeof(int)) return value.GetInt32();
            if (type == typeof(uint)) return value.GetUInt32();
            if (type == typeof(Vector2))
            {
                float[] v = Floats(value, 2);
                return new Vector2(v[0], v[1]);
            }
            if (type == typeof(Vector3))
            {
                float[] v = Floats(value, 3);
                return new Vector3(v[0], v[1], v[2]);
            }
            if (type == typeof(Vector4))
            {
                float[] v = Floats(value, 4);
                return new Vector4(v[0], v[1], v[2], v[3]);
            }
            if (type == typeof(Color))
            {
                float[] v = Floats(value, value.GetArrayLength() == 3 ? 3 : 4);
                return new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f);
            }
            if (type == typeof(Quaternion))
            {
                float[] v = Floats(value, 3);
                return Quaternion.Euler(v[0], v[1], v[2]);
            }
            if (type == typeof(ParticleSystem.MinMaxCurve))
            {
                if (value.ValueKind == JsonValueKind.Number) return new ParticleSystem.MinMaxCurve(value.GetSingle());
                float[] v = Floats(value, 2);
                return new ParticleSystem.MinMaxCurve(v[0], v[1]);
            }
            throw new InvalidOperationException("cannot read a " + type.Name + " from the bundle");
        }

        private static float[] Floats(JsonElement value, int count)
        {
            if (value.GetArrayLength() != count) throw new InvalidOperationException($"expected {count} numbers, got {value.GetRawText()}");
            float[] numbers = new float[count];
            int index = 0;
            foreach (JsonElement item in value.EnumerateArray()) numbers[index++] = item.GetSingle();
            return numbers;
        }

        private static float Number(JsonElement data, string key, float fallback)
            => data.TryGetProperty(key, out JsonElement value) ? value.GetSingle() : fallback;

        private static string Text(JsonElement data, string key)
            => data.TryGetProperty(key, out JsonElement value) ? value.GetString() : null;
    }
}
