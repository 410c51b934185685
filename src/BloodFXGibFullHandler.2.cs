/*
 * Handles the full gib kind, which ruptures the whole body: on the owner's kill it clears
 * SpawnBody and sets the drop-items override; once the host certifies the outcome it broadcasts
 * it, spawns the pieces and notifies the head-body host, while other peers only spawn the pieces.
 */
namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The full gib: the player's body ruptures.
    /// </summary>
    internal sealed class BloodFXGibFullHandler : IBloodFXGibKindHandler
    {
        public BloodFXGibKind Kind => BloodFXGibKind.Full;
        public bool RequiresBody => true;

        public void ApplyOwner(ref BloodFXGibKillArgs args)
        {
            args.SpawnBody = false;
            args.SetOverrideDropItems = true;
        }

        public void OnHostCertified(int slot, in BloodFXGibOutcome outcome)
        {
            BloodFXGibNetwork.BroadcastOutcome(outcome);
            BloodFXGibPieces.Spawn(outcome);
            BloodFXHeadBodyHost.OnCertifiedDeath(slot, outcome);
        }

        public void ShowOutcome(in BloodFXGibOutcome outcome)
        {
            BloodFXGibPieces.Spawn(outcome);
        }
    }
}
