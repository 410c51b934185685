namespace TelviVia.Experience.BloodFX
{
    using System;

    // Keeps the colliders a head owns, dropping dead ones and any under its visual.
    internal static class BloodFXHeadBodyColliders
    {
        // Returns the same array when every collider is kept. visual may be null when there is no visual on
        // this machine.
        internal static TCollider[] KeepOwn<TCollider, TNode>(
            TCollider[] colliders,
            TNode visual,
            Func<TCollider, bool> isAlive,
            Func<TCollider, TNode, bool> isUnder)
            where TCollider : class
            where TNode : class
        {
            // Null in gives null out. An empty array has keep equal to its length, so it comes
            // back unchanged.
            if (colliders == null)
            {
                return null;
            }

            // Counting first sizes the result exactly, and when every collider is kept nothing is
            // allocated.
            var keep = 0;
            for (var index = 0; index < colliders.Length; index++)
            {
                if (Keeps(colliders[index], visual, isAlive, isUnder))
                {
                    keep++;
                }
            }

            if (keep == colliders.Length)
            {
                return colliders;
            }

            // The second pass repeats the same test, so isAlive and isUnder must answer the same
            // as in the count. Otherwise kept overruns or ends with null slots.
            var kept = new TCollider[keep];
            var writing = 0;
            for (var index = 0; index < colliders.Length; index++)
            {
                if (Keeps(colliders[index], visual, isAlive, isUnder))
                {
                    kept[writing++] = colliders[index];
                }
            }

            return kept;
        }

        private static bool Keeps<TCollider, TNode>(
            TCollider collider,
            TNode visual,
            Func<TCollider, bool> isAlive,
            Func<TCollider, TNode, bool> isUnder)
            where TCollider : class
            where TNode : class
        {
            if (collider == null || !isAlive(collider))
            {
                return false;
            }

            // With no visual, every live collider is kept.
            return visual == null || !isUnder(collider, visual);
        }
    }
}
