// Stand-in for UnityEngine's MeshCollider (engine stand-in): rays hit the shared mesh's triangles (front
// faces, giving triangleIndex); sweeps, overlaps and bounds use the mesh's bounds box.
using System;

namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        private Bounds LocalBounds()
        {
            Mesh mesh = sharedMesh;
            return mesh == null ? new Bounds(Vector3.zero, Vector3.zero) : mesh.bounds;
        }

        private void Obb(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Bounds lb = LocalBounds();
            StandInBox(lb.center, lb.size, out c, out rot, out half);
        }

        internal override Bounds StandInBounds()
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            return StandInBoxBounds(c, rot, half);
        }

        internal override Vector3 StandInClosest(Vector3 p)
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            Vector3 local = Quaternion.Inverse(rot) * (p - c);
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return c + rot * clamped;
        }

        internal override bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            Mesh mesh = sharedMesh;
            // A convex collider is tested against its mesh's bounds box here, not against the
            // convex hull Unity builds for it.
            if (inflate <= 0f && mesh != null && !convex && mesh.triangles != null && mesh.triangles.Length >= 3)
            {
                return RayTriangles(mesh, origin, dir, out t, out normal, out _);
            }
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 h = half + new Vector3(inflate, inflate, inflate);
            if (!StandInGeometry.RayBox(inv * (origin - c), inv * dir, -h, h, out t, out Vector3 ln))
            {
                normal = Vector3.zero;
                return false;
            }
            normal = rot * ln;
            return true;
        }

        internal override void StandInFillHit(ref RaycastHit hit, Vector3 origin, Vector3 dir)
        {
            Mesh mesh = sharedMesh;
            if (mesh == null || convex || mesh.triangles == null || mesh.triangles.Length < 3)
            {
                return;
            }
            if (RayTriangles(mesh, origin, dir, out float t, out _, out int triangle) && Math.Abs(t - hit.distance) < 1E-3f)
            {
                hit.triangleIndex = triangle;
            }
        }

        // Nearest front-facing triangle hit (back faces too when Physics.queriesHitBackfaces).
        private bool RayTriangles(Mesh mesh, Vector3 origin, Vector3 dir, out float t, out Vector3 normal, out int triangle)
        {
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            triangle = -1;
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3[] v = mesh.vertices;
            int[] tris = mesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = toWorld.MultiplyPoint3x4(v[tris[i]]);
                Vector3 b = toWorld.MultiplyPoint3x4(v[tris[i + 1]]);
                Vector3 c = toWorld.MultiplyPoint3x4(v[tris[i + 2]]);
                Vector3 e1 = b - a;
                Vector3 e2 = c - a;
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, dir) >= 0f && !Physics.queriesHitBackfaces)
                {
                    continue;
                }
                Vector3 pv = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1E-12f)
                {
                    continue;
                }
                float inv = 1f / det;
                Vector3 tv = origin - a;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                Vector3 qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(dir, qv) * inv;
                if (w < 0f || u + w > 1f)
                {
                    continue;
                }
                float d = Vector3.Dot(e2, qv) * inv;
                if (d >= 0f && d < t)
                {
                    t = d;
                    normal = n.normalized;
                    if (Vector3.Dot(normal, dir) > 0f)
                    {
                        normal = -normal;
                    }
                    triangle = i / 3;
                }
            }
            return triangle >= 0;
        }
    }
}
