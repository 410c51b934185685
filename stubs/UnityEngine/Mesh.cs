// Stand-in for UnityEngine's Mesh (engine stand-in): vertex, normal, uv and per-sub-mesh index
// data kept in plain arrays, with bounds and normals computed from them. Nothing is uploaded.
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

    public sealed partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };
        private Bounds _bounds;

        public Mesh()
        {
        }

        public bool isDynamic { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get { return _bounds; } set { _bounds = value; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set
            {
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            set { _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])_uv.Clone(); }
            set { _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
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
            set
            {
                _subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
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

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _subMeshes = new List<int[]> { new int[0] };
            _bounds = default(Bounds);
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices != null ? inVertices.ToArray() : null;
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals != null ? inNormals.ToArray() : null;
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs != null ? uvs.ToArray() : null;
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel == 0) uv = uvs;
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles != null ? triangles.ToArray() : null, submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            _subMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
        }

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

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
                _bounds = default(Bounds);
                return;
            }
            Bounds box = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) box.Encapsulate(_vertices[i]);
            _bounds = box;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[_vertices.Length];
            foreach (int[] indices in _subMeshes)
            {
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    if (a >= sums.Length || b >= sums.Length || c >= sums.Length) continue;
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        public void MarkDynamic() => isDynamic = true;

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        internal void CopyFrom(Mesh source)
        {
            _vertices = (Vector3[])source._vertices.Clone();
            _normals = (Vector3[])source._normals.Clone();
            _uv = (Vector2[])source._uv.Clone();
            _subMeshes = new List<int[]>();
            foreach (int[] indices in source._subMeshes) _subMeshes.Add((int[])indices.Clone());
            _bounds = source._bounds;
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
            mesh.triangles = new int[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6,
                0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7,
                0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
