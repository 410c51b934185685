/*
 * Handles the Full gib kind, which needs a body. On the owner it turns off body spawning and sets
 * drop items to be overridden. The host broadcasts the certified outcome, spawns pieces for the
 * slot, and passes the death to the head-body host, timing that call as the Head stage.
 * ShowOutcome spawns pieces for the slot that the bridge returns for the outcome's suit.
 */
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // The Full kind: the whole body shatters into pieces.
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
            BloodFXGibNetwork.BroadcastOutcome(in outcome);

            BloodFXGibPieces.Spawn(in outcome, slot);

            long stageStart = BloodFXGibFrameCost.Begin();
            BloodFXHeadBodyHost.OnCertifiedDeath(slot, in outcome);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Head, stageStart);
        }

        public void ShowOutcome(in BloodFXGibOutcome outcome)
        {
            int slot = BloodFXExternalAvatarBridge.ConsumeRecentDeadSlot(outcome.SuitId);
            BloodFXGibPieces.Spawn(in outcome, slot);
        }
    }
}
