/*
 * Gives other code a public way to ask for a gib death for a player. The static Host supplies
 * readiness, policy, victim description, frame and tracing, BloodFXGibApiGate decides, and an
 * accepted request is stored as pending for the victim's slot.
 */
using GameNetcodeStuff;

namespace TelviVia.Experience.BloodFX
{
    public static class BloodFXGibApi
    {
        internal static IBloodFXGibApiHost Host;

        // Soft-dependency probe: true when a gib death can be requested now.
        public static bool IsAvailable
        {
            get
            {
                // Host is read once into a local so every check below uses the same instance.
                IBloodFXGibApiHost host = Host;
                return host != null && host.GibKitReady && host.Policy.GibAllowed && host.Policy.HasRules;
            }
        }

        public static bool RequestGib(PlayerControllerB victim, string sourceKey, int kind)
        {
            IBloodFXGibApiHost host = Host;
            // With no host installed, both members report false.
            if (host == null)
            {
                return false;
            }

            BloodFXGibApiVictim target = host.Describe(victim);
            BloodFXGibApiVerdict verdict = BloodFXGibApiGate.Evaluate(target, host.GibKitReady, host.Policy, sourceKey, kind, out string canonical);
            if (verdict != BloodFXGibApiVerdict.Accepted)
            {
                // A refusal is traced with the gate's explanation, and nothing is stored.
                host.Trace($"Refused RequestGib('{sourceKey}', kind {kind}): {BloodFXGibApiGate.Explain(verdict)}.");
                return false;
            }

            // Held for the victim's next death under the canonical source key.
            BloodFXGibPending.Set(target.Slot, canonical, host.Frame, null);
            return true;
        }
    }
}
