using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // The collision half of a gib piece's cue: the first armed contact that wins the launch latch plays the
    // landing sound at the contact and places an impact spot there.
    internal sealed class BloodFXGibImpactProbe : MonoBehaviour
    {
        private BloodFXGibLaunchLatch _latch;
        private uint _deathId;

        internal bool IsChunk;

        // Arms the latch for this death's piece.
        internal void Arm(uint deathId)
        {
            _deathId = deathId;
            _latch.Arm();
        }

        // No impact sound until armed again.
        internal void Disarm()
        {
            _latch.Disarm();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!_latch.IsArmed || collision == null)
            {
                return;
            }
            GameObject other = collision.gameObject;
            // Contacts with layer 12 never count as a landing.
            if (other != null && other.layer == 12)
            {
                return;
            }
            if (!_latch.TryFire())
            {
                return;
            }
            // With no contact point the sound plays at the piece, and no impact spot is placed.
            if (collision.contactCount == 0)
            {
                BloodFXGibAudio.PlayLand(transform.position, IsChunk);
                return;
            }
            ContactPoint contact = collision.GetContact(0);
            BloodFXGibAudio.PlayLand(contact.point, IsChunk);
            BloodFXDirector.PlaceGibImpactSpot(_deathId, contact.point, contact.normal);
        }
    }
}
