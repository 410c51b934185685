// Part of the engine stand-in (no Unity counterpart): ray tests against boxes, spheres and capsules that the
// physics queries and the rigidbody sweeps share.
using System;

namespace UnityEngine
{
    internal static class StandInGeometry
    {
        // Ray (unit dir) against an axis-aligned box; no hit when the origin is inside.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (min[i] - o[i]) * inv;
                float t2 = (max[i] - o[i]) * inv;
                float sign = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    sign = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    enterAxis = i;
                    enterSign = sign;
                }
                if (t2 < tExit)
                {
                    tExit = t2;
                }
                if (tEnter > tExit)
                {
                    return false;
                }
            }
            if (enterAxis < 0 || tEnter < 0f || tExit < 0f)
            {
                return false;
            }
            t = tEnter;
            normal[enterAxis] = enterSign;
            return true;
        }

        // Ray (unit dir) against a sphere; no hit when the origin is inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f)
            {
                return false;
            }
            if (b > 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f)
            {
                t = 0f;
            }
            normal = (o + d * t - c).normalized;
            return true;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1E-12f)
            {
                return a;
            }
            float s = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * s;
        }

        // Ray (unit dir) against a capsule (segment a-b, radius r); no hit when the origin is inside.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if ((ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r)
            {
                return false;
            }
            bool found = false;
            float best = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.zero;
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1E-6f)
            {
                Vector3 u = axis / len;
                Vector3 m = o - a;
                Vector3 dPerp = d - u * Vector3.Dot(d, u);
                Vector3 mPerp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dPerp, dPerp);
                float qb = 2f * Vector3.Dot(mPerp, dPerp);
                float qc = Vector3.Dot(mPerp, mPerp) - r * r;
                if (qa > 1E-12f)
                {
                    float disc = qb * qb - 4f * qa * qc;
                    if (disc >= 0f)
                    {
                        float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                        if (tc >= 0f)
                        {
                            float s = Vector3.Dot(m + d * tc, u);
                            if (s >= 0f && s <= len)
                            {
                                found = true;
                                best = tc;
                                bestNormal = (mPerp + dPerp * tc).normalized;
                            }
                        }
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ta, out Vector3 na) && ta < best)
            {
                found = true;
                best = ta;
                bestNormal = na;
            }
            if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) && tb < best)
            {
                found = true;
                best = tb;
                bestNormal = nb;
            }
            if (!found)
            {
                return false;
            }
            t = best;
            normal = bestNormal;
            return true;
        }
    }
}
