using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// A mod's request to show the local player dying by gib, through <see cref="BloodFXGibPending"/> — the
    /// same staging the death detector itself uses — under the host's rule check.
    /// </summary>
    public static class BloodFXGibApi
    {
        /// <summary>
        /// Each member copies this into a local, so a single call works with one host even if the
        /// field is replaced during it.
        /// </summary>
        internal static IBloodFXGibApiHost? Host;

        /// <summary>The host's hook: whether this player's slot is gibbed. Unset, the answer is
        /// false.</summary>
        internal static Func<int, bool>? BodyGibbedQuery;

        /// <summary>The host's hook for a corpse struck hard enough to gib. Unset, a request is
        /// refused.</summary>
        internal static Func<int, string, BloodFXGibVec3, BloodFXGibVec3, BloodFXGibVec3, bool>? CorpseImpactGibHandler;

        /// <summary>
        /// True while a BloodFX host here runs, its gib kit is ready and its policy allows gibs with rules
        /// in place — the per-event half is <see cref="RequestGib"/>'s answer.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                IBloodFXGibApiHost? host = Host;
                if (host is null || !host.GibKitReady)
                    return false;
                BloodFXPolicy policy = host.Policy;
                return policy.GibAllowed && policy.HasRules;
            }
        }

        /// <summary>
        /// Whether the host reports this player's slot as gibbed; false with no hook set or when the hook
        /// throws.
        /// </summary>
        public static bool IsBodyGibbed(int playerSlot)
        {
            Func<int, bool>? query = BodyGibbedQuery;
            // Any exception from the hook reads as false and never reaches the calling mod.
            try { return query is not null && query.Invoke(playerSlot); }
            catch { return false; }
        }

        /// <summary>
        /// A mod's request to show a player's death by gib, tagged with a source key. The host vets the
        /// victim and resolves the key's allowance; a refusal is logged and stages nothing unless the host
        /// switched that source off, which holds the death vanilla.
        /// </summary>
        /// <param name="victim">The player whose death is requested; it must be this machine's own.</param>
        /// <param name="sourceKey">A <see cref="BloodFXGibSourceKeys"/> constant or another valid source
        /// key.</param>
        /// <param name="kind">A <see cref="BloodFXGibKind"/> value (1-5).</param>
        /// <returns>True when the request was accepted.</returns>
        public static bool RequestGib(PlayerControllerB victim, string sourceKey, int kind)
        {
            IBloodFXGibApiHost? host = Host;
            if (host is null)
                return false;
            BloodFXGibApiVictim target = host.Describe(victim);
            BloodFXPolicy policy = host.Policy;
            BloodFXGibApiVerdict verdict = BloodFXGibApiGate.Evaluate(
                target, host.GibKitReady, BloodFXGibPartialHandler.HeadGoneReady, policy, sourceKey, kind,
                out string canonicalKey);
            if (verdict != BloodFXGibApiVerdict.Accepted)
            {
                // Only a SourceOff refusal whose allowance has an empty kind mask stages anything.
                // It stages the allowance's own key with kind None, which tags the death without a
                // gib.
                bool held = BloodFXGibApiGate.HoldsVanilla(verdict, policy, sourceKey, out string heldKey);
                if (held)
                    BloodFXGibPending.Set(target.Slot, heldKey, BloodFXGibKind.None, host.Frame, null);
                host.Trace($"Refused RequestGib('{sourceKey}', kind {kind}): "
                    + BloodFXGibApiGate.Explain(verdict) + (held ? "; the death is held vanilla." : "."));
                return false;
            }
            // Staged under the canonical key the gate resolved, not the caller's spelling.
            BloodFXGibPending.Set(target.Slot, canonicalKey, (BloodFXGibKind)kind, host.Frame, null);
            return true;
        }

        /// <summary>
        /// Which kinds the host's live rule would let a request for <paramref name="sourceKey"/> show here
        /// now: bit (1 &lt;&lt; kind) per authorized kind, 0 with nothing listening.
        /// </summary>
        public static int AuthorizedKindMask(string sourceKey)
        {
            IBloodFXGibApiHost? host = Host;
            return host is null ? 0
                : BloodFXGibApiGate.AuthorizedKindMask(host.GibKitReady, BloodFXGibPartialHandler.HeadGoneReady,
                    host.Policy, sourceKey);
        }

        /// <summary>
        /// The fixed-limb selection the host's rule holds for <paramref name="sourceKey"/>, as bits; 0 when a
        /// Partial request naming that key would be refused or nothing is listening.
        /// </summary>
        public static int AuthorizedFixedLimbMask(string sourceKey)
        {
            IBloodFXGibApiHost? host = Host;
            return host is null ? 0
                : BloodFXGibApiGate.AuthorizedFixedLimbMask(host.GibKitReady, BloodFXGibPartialHandler.HeadGoneReady,
                    host.Policy, sourceKey);
        }

        /// <summary>
        /// A mod's request to gib a player's corpse struck at a point; false with no host hook set or when
        /// the hook throws.
        /// </summary>
        public static bool RequestCorpseImpactGib(
            int playerSlot, string sourceKey, Vector3 impactPoint, Vector3 impactNormal, Vector3 impactVelocity)
        {
            Func<int, string, BloodFXGibVec3, BloodFXGibVec3, BloodFXGibVec3, bool>? handler = CorpseImpactGibHandler;
            if (handler is null)
                return false;
            // A throwing hook reads as a refusal, the same as a missing one.
            try
            {
                return handler.Invoke(playerSlot, sourceKey,
                    new BloodFXGibVec3(impactPoint.x, impactPoint.y, impactPoint.z),
                    new BloodFXGibVec3(impactNormal.x, impactNormal.y, impactNormal.z),
                    new BloodFXGibVec3(impactVelocity.x, impactVelocity.y, impactVelocity.z));
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A local victim as the gate sees it — the properties of <see cref="PlayerControllerB"/> a decision
    /// reads, nothing else, so the decision runs in tests without one.
    /// </summary>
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

    /// <summary>
    /// The host's gate on a cross-mod gib request — the part of <see cref="BloodFXGibApi"/> that decides, with no
    /// Unity side effects, so a request's refusals are exact and this logic runs in tests without a
    /// game loaded: the same answers for the same inputs.
    /// </summary>
    internal static class BloodFXGibApiGate
    {
        internal static BloodFXGibApiVerdict Evaluate(
            in BloodFXGibApiVictim victim, bool gibKitReady, bool headGoneReady, in BloodFXPolicy policy,
            string sourceKey, int kind, out string canonicalKey)
        {
            canonicalKey = string.Empty;
            // The checks run in a fixed order, and a request with several faults reports the first
            // one: readiness, policy, victim, kind, key, then the source's allowance or rule.
            // HoldsVanilla relies on SourceOff being reachable only after every earlier check has
            // passed.
            if (!gibKitReady)
                return BloodFXGibApiVerdict.Unavailable;
            if (!policy.GibAllowed || !policy.HasRules)
                return BloodFXGibApiVerdict.NoPolicy;
            if (!victim.IsLocal)
                return BloodFXGibApiVerdict.NotLocal;
            if (!victim.IsAlive)
                return BloodFXGibApiVerdict.NotAlive;
            if (!BloodFXGibKinds.IsDefined(kind))
                return BloodFXGibApiVerdict.BadKind;
            if (!BloodFXGibSourceTable.IsValidKey(sourceKey))
                return BloodFXGibApiVerdict.BadSourceKey;
            // An allowance for the key takes precedence over the source's rule. Only this path
            // refuses a fixed-limb key while the head-gone handler is not ready.
            if (policy.TryGetAllowance(sourceKey, out BloodFXGibSourceAllowance allowance))
            {
                // An allowance with no kinds is off, and a kind the allowance masks out is refused.
                if (allowance.KindMask == 0)
                    return BloodFXGibApiVerdict.SourceOff;
                if (!allowance.Allows((BloodFXGibKind)kind))
                    return BloodFXGibApiVerdict.KindNotAllowed;
                // The kind's bit is ANDed with the host's kind mask and this machine's registered
                // mask, so a zero means either side lacks a handler for it.
                if ((policy.Rules.HostKindMask & BloodFXGibKindRegistry.RegisteredMask
                        & BloodFXGibKinds.Bit((BloodFXGibKind)kind)) == 0
                    || (!headGoneReady && BloodFXGibSourceAllowances.FixedLimb(sourceKey) != BloodFXGibLimbs.None))
                    return BloodFXGibApiVerdict.NoHandler;
                canonicalKey = allowance.SourceKey;
                return BloodFXGibApiVerdict.Accepted;
            }
            // The source's rule, plus the per-kind handler readiness — a request is never granted a kind no
            // handler here could perform.
            BloodFXGibSourceRule rule = policy.Rules.Source(BloodFXGibSourceTable.RuleIndexFor(sourceKey));
            // A rule names exactly one kind. None means off, and any other requested kind is
            // refused.
            if (rule.Kind == BloodFXGibKind.None)
                return BloodFXGibApiVerdict.SourceOff;
            if ((byte)rule.Kind != kind)
                return BloodFXGibApiVerdict.KindNotAllowed;
            if ((policy.Rules.HostKindMask & BloodFXGibKindRegistry.RegisteredMask
                    & BloodFXGibKinds.Bit(rule.Kind)) == 0)
                return BloodFXGibApiVerdict.NoHandler;
            canonicalKey = BloodFXGibSourceTable.Canonical(sourceKey);
            return BloodFXGibApiVerdict.Accepted;
        }

        /// <summary>
        /// The kinds one api request would be granted for the key on a live local victim, as bit
        /// (1 &lt;&lt; kind) per kind.
        /// </summary>
        internal static int AuthorizedKindMask(bool gibKitReady, bool headGoneReady, in BloodFXPolicy policy, string sourceKey)
        {
            // A live local victim is made up here so that only readiness, policy and the key
            // decide; Evaluate never reads the slot.
            var victim = new BloodFXGibApiVictim(isLocal: true, isAlive: true, slot: 0);
            int mask = 0;
            // Sets bit (1 << kind) per accepted kind, and bit 0 is never set. A key that grants
            // only Partial (2) yields 4.
            for (int kind = (int)BloodFXGibKind.Full; kind <= (int)BloodFXGibKind.Spill; kind++)
                if (Evaluate(victim, gibKitReady, headGoneReady, policy, sourceKey, kind, out _) == BloodFXGibApiVerdict.Accepted)
                    mask |= 1 << kind;
            return mask;
        }

        /// <summary>
        /// The fixed-limb selection for <paramref name="sourceKey"/> as bits, or 0 when a Partial request
        /// naming it would be refused.
        /// </summary>
        internal static int AuthorizedFixedLimbMask(
            bool gibKitReady, bool headGoneReady, in BloodFXPolicy policy, string sourceKey)
        {
            if (Evaluate(new BloodFXGibApiVictim(isLocal: true, isAlive: true, slot: 0),
                    gibKitReady, headGoneReady, policy, sourceKey, (int)BloodFXGibKind.Partial, out _) != BloodFXGibApiVerdict.Accepted)
                return 0;
            // The limb comes from the key's allowance table; the policy only decides, above,
            // whether it is reported at all.
            return (byte)BloodFXGibSourceAllowances.FixedLimb(sourceKey);
        }

        /// <summary>
        /// Whether the refusal <paramref name="verdict"/> rests on an allowance the host switched off for
        /// <paramref name="sourceKey"/>; <paramref name="heldKey"/> is that allowance's own key. False for
        /// every other verdict.
        /// </summary>
        internal static bool HoldsVanilla(BloodFXGibApiVerdict verdict, in BloodFXPolicy policy, string sourceKey, out string heldKey)
        {
            // heldKey stays empty on every false return.
            heldKey = string.Empty;
            if (verdict != BloodFXGibApiVerdict.SourceOff
                || !policy.TryGetAllowance(sourceKey, out BloodFXGibSourceAllowance allowance)
                || allowance.KindMask != 0)
            {
                return false;
            }
            heldKey = allowance.SourceKey;
            return true;
        }

        /// <summary>
        /// Whether this machine owns the victim: its local player, or a player-controlled body on the server
        /// whose slot the server itself claims.
        /// </summary>
        internal static bool OwnsVictim(
            bool isLocalPlayer, bool isPlayerControlled,
            ulong localClientId, ulong serverClientId, int slot,
            ulong slotActualClientId, ulong? slotOwnerClientId,
            IReadOnlyDictionary<ulong, int> clientPlayerList)
        {
            // A host debug dummy is player-controlled on the server, its slot claimed by the server.
            return isLocalPlayer || (isPlayerControlled && localClientId == serverClientId
                && BloodFXSlotClaim.SenderOwnsSlot(
                    localClientId, serverClientId, slot,
                    slotActualClientId, slotOwnerClientId, clientPlayerList));
        }

        /// <summary>
        /// Stages the source key for this frame's death of a live local victim, or returns 0 with nothing
        /// staged otherwise.
        /// </summary>
        internal static int TagSource(
            in BloodFXGibApiVictim victim, string sourceKey, int frame, object? killer)
        {
            // Kind None tags the death with its source only. A result of 0 means nothing was
            // staged.
            return victim.IsLocal && victim.IsAlive
                ? BloodFXGibPending.Set(victim.Slot, sourceKey, BloodFXGibKind.None, frame, killer)
                : 0;
        }

        /// <summary>
        /// One refusal's reason for the host's log, phrased as the constraint the caller hit.
        /// </summary>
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
                    return "the host's rule for that source does not allow that kind";
                // NoHandler and every verdict not listed above.
                default:
                    return "the host or this machine cannot show that kind";
            }
        }
    }
}
