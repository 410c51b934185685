// Stand-in for UnityEngine's TerrainCollider (engine stand-in): a flat terrain surface, an axis-aligned box
// from the transform's position (the terrain's corner) over `size` (stand-in only; heights are not modelled).
namespace UnityEngine
{
    public partial class TerrainCollider : Collider
    {
        // Stand-in only: the terrain's extent (x, thickness below the surface, z).
        public Vector3 size { get; set; } = new Vector3(1000f, 1f, 1000f);

        private void Box(out Vector3 min, out Vector3 max)
        {
            Vector3 p = transform.position;
            min = new Vector3(p.x, p.y - size.y, p.z);
            max = new Vector3(p.x + size.x, p.y, p.z + size.z);
        }

        internal override Bounds StandInBounds()
        {
            Box(out Vector3 min, out Vector3 max);
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        internal override Vector3 StandInClosest(Vector3 p)
        {
            return StandInBounds().ClosestPoint(p);
        }

        internal override bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            Box(out Vector3 min, out Vector3 max);
            Vector3 grow = new Vector3(inflate, inflate, inflate);
            return StandInGeometry.RayBox(origin, dir, min - grow, max + grow, out t, out normal);
        }
    }
}
