/*
 * Pure decision logic behind the gib API, with no state of its own. Evaluate runs an ordered chain
 * of checks and returns the first verdict that fails, producing a canonical source key only on
 * acceptance. OwnsVictim and TagSource decide who may act for a victim or tag its death, and
 * Explain turns a verdict into the text that is traced on a refusal.
 */
namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXGibApiVictim
    {
        internal readonly bool IsLocal;
        internal readonly bool IsAlive;
        internal readonly int Slot;

        internal BloodFXGibApiVictim(bool isLocal, bool isAlive, int slot)
        {
            IsLocal = isLocal;
            IsAlive = isAlive;
            Slot = slot;
        }
    }

    internal static class BloodFXGibApiGate
    {
        // Slot -1 (no player component) fails IsLocal and IsAlive before the
        // slot is tested.
        internal static BloodFXGibApiVerdict Evaluate(in BloodFXGibApiVictim victim, bool gibKitReady,
                                                      in BloodFXPolicy policy, string sourceKey, int kind,
                                                      out string canonicalKey)
        {
            // Every early return leaves the out key empty; only the Accepted path replaces it.
            canonicalKey = string.Empty;
            // Order matters because the first failing check wins: an unloaded kit with gibs
            // disallowed reports Unavailable, not NoPolicy.
            if (!gibKitReady)
            {
                return BloodFXGibApiVerdict.Unavailable;
            }

            if (!policy.GibAllowed || !policy.HasRules)
            {
                return BloodFXGibApiVerdict.NoPolicy;
            }

            if (!victim.IsLocal)
            {
                return BloodFXGibApiVerdict.NotLocal;
            }

            if (!victim.IsAlive)
            {
                return BloodFXGibApiVerdict.NotAlive;
            }

            if (!BloodFXGibKinds.IsDefined(kind))
            {
                return BloodFXGibApiVerdict.BadKind;
            }

            if (!BloodFXGibSourceTable.IsValidKey(sourceKey))
            {
                return BloodFXGibApiVerdict.BadSourceKey;
            }

            // The rule is looked up only after IsValidKey has passed.
            BloodFXGibSourceRule rule = policy.Rules.Source(BloodFXGibSourceTable.RuleIndexFor(sourceKey));
            // A source whose rule is Off refuses every kind, including one that would otherwise
            // match.
            if (rule.Kind == BloodFXGibKind.Off)
            {
                return BloodFXGibApiVerdict.SourceOff;
            }

            // A rule names exactly one kind, so asking for any other kind under that source is
            // refused.
            if ((byte)rule.Kind != kind)
            {
                return BloodFXGibApiVerdict.KindNotAllowed;
            }

            // The rule's kind bit must be set in both the host's mask and the registered mask; if
            // either lacks it, the verdict is NoHandler.
            if ((policy.Rules.HostKindMask & BloodFXGibKindRegistry.RegisteredMask & BloodFXGibKinds.Bit(rule.Kind)) == 0)
            {
                return BloodFXGibApiVerdict.NoHandler;
            }

            canonicalKey = BloodFXGibSourceTable.Canonical(sourceKey);
            return BloodFXGibApiVerdict.Accepted;
        }

        // Whether this machine may act for the victim: its own local player
        // always; otherwise only the host, for a player-controlled body whose
        // slot it owns. Pure so it can be tested without netcode.
        internal static bool OwnsVictim(bool isLocalPlayer, bool isPlayerControlled,
                                        ulong localClientId, ulong serverClientId, int slot,
                                        ulong slotActualClientId, ulong? slotOwnerClientId,
                                        System.Collections.Generic.IReadOnlyDictionary<ulong, int> clientPlayerList)
        {
            // This short-circuits: a local player returns true without consulting the slot claim.
            // Otherwise the body must be player-controlled, this machine must be the server (local
            // id equal to the server id), and SenderOwnsSlot must agree.
            return isLocalPlayer || (isPlayerControlled
                && localClientId == serverClientId
                && BloodFXSlotClaim.SenderOwnsSlot(localClientId, serverClientId, slot,
                                                   slotActualClientId, slotOwnerClientId, clientPlayerList));
        }

        // Tags the victim's pending death with a source when it is this
        // machine's live player; 0 when it is not.
        internal static int TagSource(in BloodFXGibApiVictim victim, string sourceKey, int frame, object killer)
        {
            // Returns 0 without touching pending state; otherwise returns whatever
            // BloodFXGibPending.Set returns.
            if (!victim.IsLocal || !victim.IsAlive)
            {
                return 0;
            }

            return BloodFXGibPending.Set(victim.Slot, sourceKey, frame, killer);
        }

        internal static string Explain(BloodFXGibApiVerdict verdict)
        {
            switch (verdict)
            {
                case BloodFXGibApiVerdict.Accepted:
                    return "accepted";
                case BloodFXGibApiVerdict.Unavailable:
                    return "BloodFX is off here or the gib assets are not loaded";
                case BloodFXGibApiVerdict.NotLocal:
                    return "the victim is neither this machine's local player nor a host debug dummy";
                case BloodFXGibApiVerdict.NotAlive:
                    return "the victim is already dead";
                case BloodFXGibApiVerdict.BadKind:
                    return "the kind is not 1 (Full), 2 (Partial), 3 (Split), 4 (Tear) or 5 (Spill)";
                case BloodFXGibApiVerdict.BadSourceKey:
                    return "the source key must be 1-32 characters of A-Z a-z 0-9 . _ -";
                case BloodFXGibApiVerdict.NoPolicy:
                    return "the host grants no gib deaths now";
                case BloodFXGibApiVerdict.SourceOff:
                    return "the host's rule for that source is Off";
                case BloodFXGibApiVerdict.KindNotAllowed:
                    return "the host's rule for that source names another kind";
                // The default covers NoHandler and any verdict not listed above.
                default:
                    return "the host or this machine cannot show that kind";
            }
        }
    }
}
