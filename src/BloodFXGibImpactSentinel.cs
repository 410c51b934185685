using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Watches one limb rigidbody of an armed corpse and hands each collision to the host
    /// logic, which decides whether the limb tears off.
    /// </summary>
    internal sealed class BloodFXGibImpactSentinel : MonoBehaviour
    {
        internal BloodFXGibImpactCorpse Corpse;
        internal Rigidbody Part;
        internal BloodFXGibPartialLimb Limb;
        internal int ChainMask;          // bits of every part that belongs to the same limb.

        internal void Init(BloodFXGibImpactCorpse corpse, Rigidbody part,
            BloodFXGibPartialLimb limb, int chainMask)
        {
            Corpse = corpse;
            Part = part;
            Limb = limb;
            ChainMask = chainMask;
        }

        /// <summary>
        /// Forwards only while its corpse is armed. Whether this machine is host is checked in
        /// OnHostContact.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            BloodFXGibImpactCorpse corpse = Corpse;
            if (corpse == null || !corpse.Armed || collision == null)
                return;
            BloodFXGibImpactNetwork.OnHostContact(this, collision);
        }
    }
}
