// Stand-in for UnityEngine's Mesh (engine stand-in): vertex, normal, uv, bone-weight and
// per-sub-mesh triangle data kept in plain arrays, with bounds computed from the vertices.
// Nothing is uploaded or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
        }

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices => (Vector3[])_vertices.Clone();
        public Vector3[] normals => (Vector3[])_normals.Clone();
        public Vector2[] uv => (Vector2[])_uv.Clone();
        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])_boneWeights.Clone(); }
            set { _boneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        // All sub-meshes' triangles, one after another.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] indices in _subMeshes) all.AddRange(indices);
                return all.ToArray();
            }
        }

        public int subMeshCount
        {
            get { return _subMeshes.Count; }
            set
            {
                int count = Mathf.Max(1, value);
                while (_subMeshes.Count > count) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < count) _subMeshes.Add(new int[0]);
            }
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _boneWeights = new BoneWeight[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default(Bounds);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices = inVertices.ToArray();
            RecalculateBounds();
        }

        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channel 0 is kept in this stub and lists for any other channel are ignored,
            // while Unity stores UVs for up to eight channels.
            if (channel == 0) _uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            // An out-of-range sub-mesh index grows subMeshCount here, and indices are never
            // checked against the vertex count; Unity instead logs an error and leaves the
            // triangles unset in either case.
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            _subMeshes[submesh] = triangles.ToArray();
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        /// <summary>
        /// Always reports Triangles for any sub-mesh, unlike Unity, which returns the topology the
        /// sub-mesh was set with.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        // Sub-meshes are laid out one after another in the index buffer.
        public uint GetIndexStart(int submesh)
        {
            uint start = 0;
            for (int i = 0; i < submesh; i++) start += (uint)_subMeshes[i].Length;
            return start;
        }

        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            Bounds box = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) box.Encapsulate(_vertices[i]);
            bounds = box;
        }

        internal void CopyFrom(Mesh source)
        {
            _vertices = (Vector3[])source._vertices.Clone();
            _normals = (Vector3[])source._normals.Clone();
            _uv = (Vector2[])source._uv.Clone();
            _boneWeights = (BoneWeight[])source._boneWeights.Clone();
            _subMeshes = new List<int[]>();
            foreach (int[] indices in source._subMeshes) _subMeshes.Add((int[])indices.Clone());
            bounds = source.bounds;
        }

        // A unit cube centred on the origin: the blank stand-in for missing art.
        internal static Mesh UnitCube(string name)
        {
            Mesh mesh = new Mesh { name = name };
            List<Vector3> corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                corners.Add(new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f, (i & 4) != 0 ? 0.5f : -0.5f));
            }
            mesh.SetVertices(corners);
            mesh.SetTriangles(new List<int>
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6,
                0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7,
                0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            }, 0);
            return mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}
