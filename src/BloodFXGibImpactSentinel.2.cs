using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Host-side contact witness attached to one limb part of an impact corpse: while the corpse is armed, it
    // forwards the part's collisions to BloodFXGibImpactNetwork, which decides whether the limb tears.
    internal sealed class BloodFXGibImpactSentinel : MonoBehaviour
    {
        internal BloodFXGibImpactCorpse Corpse;
        internal Rigidbody Part;
        internal BloodFXGibPartialLimb Limb;
        // Bit i set means bodyParts[i] belongs to the same limb as this part.
        internal int ChainMask;

        internal void Init(BloodFXGibImpactCorpse corpse, Rigidbody part, BloodFXGibPartialLimb limb, int chainMask)
        {
            Corpse = corpse;
            Part = part;
            Limb = limb;
            ChainMask = chainMask;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // The field is copied once so that the null and armed checks and the call all use the
            // same corpse.
            BloodFXGibImpactCorpse corpse = Corpse;
            // A disarmed corpse's sentinels stay attached but ignore all collisions.
            if (corpse == null || !corpse.Armed || collision == null)
            {
                return;
            }

            BloodFXGibImpactNetwork.OnHostContact(this, collision);
        }
    }
}
