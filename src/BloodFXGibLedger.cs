using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXGibClaimCheck
    {
        internal readonly bool SenderOwnsSlot;
        internal readonly bool SlotIsDead;
        internal readonly double Now;
        internal readonly uint Seed;
        internal readonly uint CurrentEpoch;
        internal readonly float LifetimeSeconds;
        internal readonly int SurvivorMax;
        internal readonly int ChunkMax;

        internal BloodFXGibClaimCheck(
            bool senderOwnsSlot, bool slotIsDead, double now, uint seed, uint currentEpoch,
            float lifetimeSeconds, int survivorMax, int chunkMax)
        {
            SenderOwnsSlot = senderOwnsSlot;
            SlotIsDead = slotIsDead;
            Now = now;
            Seed = seed;
            CurrentEpoch = currentEpoch;
            LifetimeSeconds = lifetimeSeconds;
            SurvivorMax = survivorMax;
            ChunkMax = chunkMax;
        }
    }

    internal readonly struct BloodFXGibClaimResult
    {
        internal readonly BloodFXGibClaimVerdict Verdict;
        internal readonly BloodFXGibOutcome Outcome;

        /// <summary>
        /// True when the claim came from a previous epoch. The outcome itself is still
        /// final and still needs to reach every client; this only tells the caller whether the
        /// emitter applies it, because a stale body must not spray blood over a new owner's life.
        /// </summary>
        internal readonly bool StaleEpoch;

        internal BloodFXGibClaimResult(BloodFXGibClaimVerdict verdict, BloodFXGibOutcome outcome, bool staleEpoch)
        {
            Verdict = verdict;
            Outcome = outcome;
            StaleEpoch = staleEpoch;
        }

        internal bool Accepted { get { return Verdict == BloodFXGibClaimVerdict.Accepted; } }
    }

    /// <summary>
    /// Adjudicates claims for the host: the death records, the claim rules, and the outcomes
    /// still live, which are kept apart from the records.
    ///
    /// No locks: host-thread only, as the rest of the FX is, and unit-testable in the runner.
    /// </summary>
    internal sealed class BloodFXGibLedger
    {
        /// <summary>
        /// How long a death waits for its body's claim. Comfortably longer than any body's
        /// life-kept wait, so the second corpse of a two-death frame is never the one that times
        /// out while the first is still negotiating. Past this the record expires.
        /// </summary>
        internal const double ClaimWindowSeconds = 10.0;

        /// <summary>
        /// How long an early claim waits for its death. A client stalled for longer than this
        /// loses the claim: safe, and rarer than the alternatives.
        /// </summary>
        internal const double HoldSeconds = 2.0;

        /// <summary>
        /// How far a claimed position may sit from the place the host recorded for the death. A
        /// claim further off is moved back to the recorded place.
        /// </summary>
        internal const float MaxClaimDriftMetres = 10f;

        /// <summary>The host's fixed table size. The 9th outcome replaces the oldest.</summary>
        internal const int MaxActiveOutcomes = 8;

        /// <summary>
        /// Hard cap on records, so a claim naming a huge slot cannot turn the record array into
        /// a memory sink.
        /// </summary>
        internal const int MaxSlots = 256;

        private const int InitialSlots = 8;

        private enum RecordState : byte
        {
            None = 0,
            Pending = 1,
            Claimed = 2,
        }

        private struct SlotState
        {
            internal RecordState State;
            internal int Cause;
            internal bool BodyKept;
            internal double DiedAt;
            internal ulong Owner;
            internal BloodFXGibVec3 Place;

            internal bool Holding;
            internal ulong HoldSender;
            internal BloodFXGibClaim HoldClaim;
            internal double HeldSince;
        }

        private struct ActiveOutcome
        {
            internal uint DeathId;
            internal int SuitId;
            internal double StartedAt;
            internal float Lifetime;
            internal BloodFXGibKind Kind;
        }

        /// <summary>
        /// The array grows on demand through EnsureSlot, doubling up to MaxSlots.
        /// </summary>
        private SlotState[] _slots = new SlotState[InitialSlots];
        /// <summary>
        /// Kept oldest-first, because AddActive drops index 0 when the table is full.
        /// </summary>
        private readonly ActiveOutcome[] _active = new ActiveOutcome[MaxActiveOutcomes];
        private int _activeCount;
        private uint _lastDeathId;

        internal uint LastDeathId { get { return _lastDeathId; } }

        /// <summary>
        /// Reserves the next death_id without recording a slot. For the bespoke kinds, which apply
        /// immediately on every client and so have no claim round and no per-body record: their
        /// outcome still needs a fresh id, because an outcome is keyed by (epoch, death_id) on the
        /// emitter and an unchanged id is a duplicate the emitter is required to discard.
        /// </summary>
        internal uint IssueDeathId()
        {
            return NextDeathId();
        }

        internal int ActiveCount { get { return _activeCount; } }

        internal int SlotCapacity { get { return _slots.Length; } }

        /// <summary>
        /// True while any slot has a record to answer or a claim to make good. The host's tick runs
        /// only against this, so an empty frame costs nothing.
        /// </summary>
        internal bool HasSlotWork
        {
            get
            {
                for (int index = 0; index < _slots.Length; index++)
                {
                    if (_slots[index].State != RecordState.None || _slots[index].Holding)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A death happened in a frame the host is willing to own. Idempotent within the window, so
        /// a death seen on two ticks does not get two records.
        /// </summary>
        internal void RecordDeath(int slot, int cause, ulong ownerClientId, double now, in BloodFXGibVec3 placeOfDeath, bool bodyKept)
        {
            if (!EnsureSlot(slot))
            {
                return;
            }

            ref SlotState state = ref _slots[slot];
            // A Pending record is overwritten on purpose, which refreshes DiedAt, owner and place.
            if (state.State == RecordState.Claimed)
            {
                // A second report of the same death inside the window keeps the claim that the
                // emitters have already applied.
                //
                // After the window the claim is history: the slot rolled over into a new life without
                // the host ever seeing it alive, and that life has to land fresh.
                if (now - state.DiedAt <= ClaimWindowSeconds)
                {
                    return;
                }
            }

            // Any hold on the slot is left untouched; the host resolves it later through
            // ResolveHeld.
            state.State = RecordState.Pending;
            state.Cause = cause;
            state.BodyKept = bodyKept;
            state.DiedAt = now;
            state.Owner = ownerClientId;
            state.Place = placeOfDeath;
        }

        internal BloodFXGibClaimResult Submit(ulong sender, in BloodFXGibClaim claim, in BloodFXGibClaimCheck check)
        {
            // An out-of-range slot is reported as NotSlotOwner, not as a separate verdict.
            if (!check.SenderOwnsSlot || !EnsureSlot(claim.Slot))
            {
                // Not yours, or not a slot that can exist.
                return Verdict(BloodFXGibClaimVerdict.NotSlotOwner);
            }

            ref SlotState state = ref _slots[claim.Slot];
            switch (state.State)
            {
                case RecordState.Pending:
                    return Evaluate(ref state, sender, claim, check);
                case RecordState.Claimed:
                    return Verdict(BloodFXGibClaimVerdict.AlreadyClaimed);
                default:
                    // The claim came before its death record. Only one claim is parked per slot,
                    // and later ones are told HoldOccupied instead of replacing it.
                    if (state.Holding)
                    {
                        return Verdict(BloodFXGibClaimVerdict.HoldOccupied);
                    }

                    state.Holding = true;
                    state.HoldSender = sender;
                    state.HoldClaim = claim;
                    state.HeldSince = check.Now;
                    return Verdict(BloodFXGibClaimVerdict.Held);
            }
        }

        /// <summary>The client a hold is waiting on, for the host's sender timeout.</summary>
        internal bool TryGetHeldSender(int slot, out ulong sender)
        {
            sender = 0;
            if (slot < 0 || slot >= _slots.Length || !_slots[slot].Holding)
            {
                return false;
            }

            sender = _slots[slot].HoldSender;
            return true;
        }

        /// <summary>
        /// The source_key the held claimant reported, so the host can dedupe against it. Empty
        /// when nothing is held for the slot.
        /// </summary>
        internal string HeldSourceKey(int slot)
        {
            if (slot < 0 || slot >= _slots.Length || !_slots[slot].Holding)
            {
                return string.Empty;
            }

            return _slots[slot].HoldClaim.SourceKey;
        }

        /// <summary>
        /// Resolve a held claim against the slot's record, releasing the hold either way. A hold
        /// past its grace period is expired.
        /// </summary>
        internal BloodFXGibClaimResult ResolveHeld(int slot, in BloodFXGibClaimCheck check)
        {
            if (slot < 0 || slot >= _slots.Length || !_slots[slot].Holding)
            {
                return Verdict(BloodFXGibClaimVerdict.NothingHeld);
            }

            ref SlotState state = ref _slots[slot];
            // The hold is released before any check, so every path out of this method leaves the
            // slot not holding.
            state.Holding = false;
            BloodFXGibClaim claim = state.HoldClaim;
            ulong sender = state.HoldSender;

            // Compares against the current time from the check, not the time of submission, so a
            // late resolve expires even if the death has arrived.
            if (check.Now - state.HeldSince > HoldSeconds)
            {
                return Verdict(BloodFXGibClaimVerdict.HoldExpired);
            }

            if (!check.SenderOwnsSlot)
            {
                return Verdict(BloodFXGibClaimVerdict.NotSlotOwner);
            }

            switch (state.State)
            {
                case RecordState.Pending:
                    return Evaluate(ref state, sender, claim, check);
                case RecordState.Claimed:
                    return Verdict(BloodFXGibClaimVerdict.AlreadyClaimed);
                default:
                    return Verdict(BloodFXGibClaimVerdict.NothingHeld);
            }
        }

        /// <summary>
        /// Clear held claims past their grace period. Slots are appended to the caller's list, so
        /// the host tick allocates nothing.
        /// </summary>
        internal int ExpireHeld(double now, List<int> expiredSlots)
        {
            int count = 0;
            for (int index = 0; index < _slots.Length; index++)
            {
                ref SlotState state = ref _slots[index];
                // The boundary matches ResolveHeld: exactly HoldSeconds still counts as live.
                if (!state.Holding || now - state.HeldSince <= HoldSeconds)
                {
                    continue;
                }

                state.Holding = false;
                count++;
                if (expiredSlots != null)
                {
                    expiredSlots.Add(index);
                }
            }

            return count;
        }

        /// <summary>Retire records whose body never claimed.</summary>
        internal void ExpireRecords(double now)
        {
            for (int index = 0; index < _slots.Length; index++)
            {
                ref SlotState state = ref _slots[index];
                if (state.State == RecordState.Pending && now - state.DiedAt > ClaimWindowSeconds)
                {
                    state.State = RecordState.None;
                }
            }
        }

        /// <summary>
        /// A hit on a corpse gibs it after the death: the slot is marked claimed, so neither a late
        /// claim nor a second hit gibs it again, and a fresh death id is issued and kept live.
        /// </summary>
        internal bool TryCertifyPostDeath(int slot, BloodFXGibKind kind, ulong ownerClientId, int suitId, double now,
            float lifetime, out uint deathId)
        {
            deathId = 0;
            if (!EnsureSlot(slot) || _slots[slot].State == RecordState.Claimed)
            {
                return false;
            }

            _slots[slot].State = RecordState.Claimed;
            _slots[slot].Owner = ownerClientId;
            deathId = NextDeathId();
            AddActive(deathId, suitId, now, lifetime, kind);
            return true;
        }

        /// <summary>True once the slot's death has been gibbed, at the death or after it.</summary>
        internal bool IsBodyGibbed(int slot)
        {
            return slot >= 0 && slot < _slots.Length && _slots[slot].State == RecordState.Claimed;
        }

        internal bool HasRecord(int slot)
        {
            return slot >= 0 && slot < _slots.Length && _slots[slot].State != RecordState.None;
        }

        /// <summary>
        /// True when a kept body died and no winning claim has arrived yet. Once a winner lands
        /// the slot is Claimed.
        /// </summary>
        internal bool HasUnclaimedKeptBodyRecord(int slot)
        {
            return slot >= 0 && slot < _slots.Length
                && _slots[slot].State == RecordState.Pending && _slots[slot].BodyKept;
        }

        internal void InvalidateSlot(int slot)
        {
            if (slot >= 0 && slot < _slots.Length)
            {
                _slots[slot] = default(SlotState);
            }
        }

        internal void InvalidateOwner(ulong clientId)
        {
            for (int index = 0; index < _slots.Length; index++)
            {
                ref SlotState state = ref _slots[index];
                if (state.State != RecordState.None && state.Owner == clientId)
                {
                    // Only the record state is cleared. The other fields stay, but a None record
                    // is never read.
                    state.State = RecordState.None;
                }

                if (state.Holding && state.HoldSender == clientId)
                {
                    state.Holding = false;
                }
            }
        }

        /// <summary>A disconnect shuffles the player↔suit mapping, so nothing recorded survives it.</summary>
        internal void Clear()
        {
            System.Array.Clear(_slots, 0, _slots.Length);
            // Past outcomes are cleared, but _lastDeathId is not reset, so ids issued after a
            // disconnect still differ from earlier ones.
            _activeCount = 0;
        }

        internal void CollectLive(double now, BloodFXGibSnapshot into, byte kindMask = 0xFF)
        {
            // Compact and overwrite, so expiry is one pass with no removal.
            int kept = 0;
            for (int index = 0; index < _activeCount; index++)
            {
                ActiveOutcome outcome = _active[index];
                double remaining = outcome.Lifetime - (now - outcome.StartedAt);
                // Elapsed time equal to the lifetime counts as expired.
                if (remaining <= 0)
                {
                    continue;
                }

                _active[kept++] = outcome;

                // Only outcomes of a kind in the mask go in the snapshot. A masked-out entry
                // still stays active.
                if ((BloodFXGibKinds.Bit(outcome.Kind) & kindMask) == 0)
                {
                    continue;
                }

                if (into != null)
                {
                    // Whether TryAdd succeeds is ignored. An outcome that does not fit in the
                    // snapshot is still kept active.
                    into.TryAdd(outcome.DeathId, outcome.SuitId, (float)remaining);
                }
            }

            _activeCount = kept;
        }

        private BloodFXGibClaimResult Evaluate(ref SlotState state, ulong sender, in BloodFXGibClaim claim, in BloodFXGibClaimCheck check)
        {
            // Exactly ClaimWindowSeconds is still inside the window, the same as in RecordDeath.
            if (check.Now - state.DiedAt > ClaimWindowSeconds)
            {
                // The host's sweep normally gets here first; this catches the tick-rate race.
                state.State = RecordState.None;
                return Verdict(BloodFXGibClaimVerdict.WindowExpired);
            }

            // The record stays Pending, so the real owner can still claim it.
            if (state.Owner != sender)
            {
                return Verdict(BloodFXGibClaimVerdict.NotSlotOwner);
            }

            // If the owner is back in life the death never completed on its side: no corpse, so no gibs.
            if (!check.SlotIsDead)
            {
                // The record is dropped, so a later claim for this slot is parked as a hold
                // instead of answered.
                state.State = RecordState.None;
                return Verdict(BloodFXGibClaimVerdict.SlotAlive);
            }

            // Cause and body mismatches leave the record Pending, so a corrected claim can still
            // win within the window.
            if (state.Cause != claim.Cause)
            {
                return Verdict(BloodFXGibClaimVerdict.CauseMismatch);
            }

            if (!BodyMatches(claim.Kind, state.BodyKept))
            {
                // Rejected, not converted: a SURVIVOR against a kept body would spawn duplicate
                // backpacks, and a BODIES against a removed body would plant a backpack.
                return Verdict(BloodFXGibClaimVerdict.BodyMismatch);
            }

            // The slot is marked claimed before the id is issued. Every line after this one
            // completes the claim.
            state.State = RecordState.Claimed;

            // A claim that strays from the recorded death is clamped and still wins.
            BloodFXGibVec3 position = BloodFXGibVec3.Distance(claim.Position, state.Place) > MaxClaimDriftMetres ? state.Place : claim.Position;

            uint deathId = NextDeathId();

            BloodFXGibOutcome outcome = new BloodFXGibOutcome(
                deathId, check.Seed, position, claim.Yaw,
                claim.Velocity.ClampMagnitude(100f),
                claim.SuitId, claim.InShip, check.LifetimeSeconds, (float)check.Now,
                check.SurvivorMax, check.ChunkMax, claim.Kind, claim.SourceKey);

            AddActive(deathId, claim.SuitId, check.Now, check.LifetimeSeconds, claim.Kind);

            return new BloodFXGibClaimResult(
                BloodFXGibClaimVerdict.Accepted, outcome, staleEpoch: claim.Epoch != check.CurrentEpoch);
        }

        private uint NextDeathId()
        {
            _lastDeathId++;
            // Zero is skipped when the counter wraps, so a valid id is never 0. After 4294967295
            // the next id is 1.
            if (_lastDeathId == 0)
            {
                _lastDeathId = 1;
            }

            return _lastDeathId;
        }

        private void AddActive(uint deathId, int suitId, double now, float lifetime, BloodFXGibKind kind)
        {
            if (_activeCount == MaxActiveOutcomes)
            {
                // Full: drop the oldest.
                System.Array.Copy(_active, 1, _active, 0, MaxActiveOutcomes - 1);
                _activeCount--;
            }

            _active[_activeCount++] = new ActiveOutcome
            {
                DeathId = deathId,
                SuitId = suitId,
                StartedAt = now,
                Lifetime = lifetime,
                Kind = kind,
            };
        }

        private bool EnsureSlot(int slot)
        {
            if (slot < 0 || slot >= MaxSlots)
            {
                return false;
            }

            if (slot >= _slots.Length)
            {
                int size = _slots.Length;
                // Starting from 8, the array doubles until it covers slot. Slot 40 gives 64, and
                // slot 200 gives 256, which is the cap.
                while (size <= slot)
                {
                    size *= 2;
                }

                System.Array.Resize(ref _slots, size > MaxSlots ? MaxSlots : size);
            }

            return true;
        }

        /// <summary>
        /// Cross-tabulates the claim's kind with what the host recorded for the slot. A bodies
        /// claim against a removed body, or a survivor claim against a kept one, would either
        /// spawn a sprung copy over a body that is still in the world or plant a backpack over
        /// one whose owner already settled their balance.
        /// </summary>
        private static bool BodyMatches(BloodFXGibKind kind, bool bodyKept)
        {
            switch (BloodFXGibKinds.BodyRule(kind))
            {
                case BloodFXGibBodyRule.Removed:
                    return !bodyKept;
                case BloodFXGibBodyRule.Kept:
                    return bodyKept;
                // Any rule other than Removed or Kept accepts either body state.
                default:
                    return true;
            }
        }

        private static BloodFXGibClaimResult Verdict(BloodFXGibClaimVerdict verdict)
        {
            return new BloodFXGibClaimResult(verdict, default(BloodFXGibOutcome), false);
        }
    }
}
