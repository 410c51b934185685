/*
 * Tracks, per player slot, a dog's pin on a dead body and the host's tear plan for it, keeping
 * both in one Entry with its own timeline. OnPinned and OnPlan create or reuse the slot's entry.
 * If the body or DeathId no longer matches, they first retire the old entry and start a fresh one.
 * OnStopped interrupts the entries pinned by a stopping dog. Tick runs once per frame: it checks
 * whether the body is still in the dog's mouth grip, samples the grip position, advances each
 * timeline and passes every fired tear to the body code with the jaw velocity. Finished entries
 * are removed, but those without a plan are kept for a late-plan grace period first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Owns at most one partial-dog plan per slot while the original host only decides visibility. A plan is never
    // stored by slot alone: the DeathId and the slot's current body provide a mechanical association check.
    internal static class BloodFXGibPartialDog
    {
        /// <summary>
        /// Size of the jaw ring buffer; JawVelocity measures across at most this many samples.
        /// </summary>
        private const int JawSamples = 4;
        /// <summary>
        /// A finished entry that never got a plan is kept this long, so a late plan still meets its
        /// finished timeline and is answered from it instead of starting a new one.
        /// </summary>
        private const double LatePlanSeconds = 10.0;

        /// <summary>
        /// At most one entry per slot: Find returns the first match, and each path that adds an
        /// entry first reuses or removes the existing one.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>(4);
        /// <summary>
        /// Scratch list for the tears one timeline fires in one Tick; cleared before each entry and
        /// after the loop.
        /// </summary>
        private static readonly List<BloodFXGibDogTearEvent> Fired = new List<BloodFXGibDogTearEvent>(2);

        private static double Clock
            => Time.timeSinceLevelLoad;

        internal static void OnPinned(MouthDogAI dog, DeadBodyInfo body)
        {
            if (dog == null || body == null)
                return;
            int slot = body.playerObjectId;
            Entry entry = Find(slot);
            if (entry != null && entry.Pinned && !ReferenceEquals(entry.Body, body))
            {
                // A changed body under one slot means the earlier host occurrence is no longer authoritative.
                Retire(entry);
                Entries.Remove(entry);
                entry = null;
            }
            if (entry == null)
            {
                entry = new Entry(slot);
                Entries.Add(entry);
            }
            // An entry made earlier by OnPlan is unpinned and receives the pin here; a repeated
            // pin for the same body keeps the first dog and pin time.
            if (entry.Pinned)
                return;

            entry.Pinned = true;
            entry.Dog = dog;
            entry.Body = body;
            entry.Timeline.OnPinned(Clock);
        }

        /// <summary>
        /// ReferenceEquals is used instead of Unity's ==, so a destroyed dog object still matches
        /// the stored reference and interrupts its entries.
        /// </summary>
        internal static void OnStopped(MouthDogAI dog)
        {
            if (ReferenceEquals(dog, null))
                return;
            for (int index = 0; index < Entries.Count; index++)
            {
                Entry entry = Entries[index];
                if (entry.Pinned && ReferenceEquals(entry.Dog, dog))
                    entry.Timeline.Interrupt();
            }
        }

        /// <summary>
        /// interrupted is true only when the plan was dropped, the entry held no plan before, and
        /// its timeline had already been interrupted, for example by OnStopped before the host's
        /// plan arrived.
        /// </summary>
        internal static BloodFXGibDogPlanAdmission OnPlan(in BloodFXGibPartialMessage plan, out bool interrupted)
        {
            Entry entry = Find(plan.Slot);
            if (entry != null && IsStale(entry, plan))
            {
                Retire(entry);
                Entries.Remove(entry);
                entry = null;
            }
            if (entry == null)
            {
                entry = new Entry(plan.Slot);
                Entries.Add(entry);
            }

            bool previouslyHadPlan = entry.HasPlan;
            BloodFXGibDogPlanAdmission admission = entry.Timeline.OnPlan(plan, Clock);
            interrupted = admission == BloodFXGibDogPlanAdmission.Dropped
                          && !previouslyHadPlan
                          && entry.Timeline.Interrupted;
            // Only a Timed admission stores the plan. A Dropped or HideNow answer on a finished
            // timeline removes the entry at once.
            if (admission == BloodFXGibDogPlanAdmission.Timed)
            {
                entry.HasPlan = true;
                entry.Plan = plan;
            }
            else if (entry.Timeline.IsFinished)
            {
                Entries.Remove(entry);
            }
            return admission;
        }

        internal static void Tick()
        {
            if (Entries.Count == 0)
                return;
            double now = Clock;
            // Same source as Clock, kept as float to match the stored jaw sample times.
            float jawTime = Time.timeSinceLevelLoad;

            // Walks backwards so that RemoveAt(index) does not skip the following entry.
            for (int index = Entries.Count - 1; index >= 0; index--)
            {
                Entry entry = Entries[index];
                bool held = false;
                // Original monster code and never-consumed, confirmed body identity remain authoritative while pinned.
                if (entry.Pinned && !entry.Timeline.IsFinished)
                {
                    MouthDogAI dog = entry.Dog;
                    // Unity's == also treats a destroyed dog as null, so a despawned or dead dog
                    // interrupts the timeline.
                    if (dog == null || dog.isEnemyDead)
                    {
                        entry.Timeline.Interrupt();
                    }
                    else
                    {
                        Transform grip = dog.mouthGrip;
                        DeadBodyInfo body = entry.Body;
                        // Counts as held only when the body hangs from this dog's mouth grip by
                        // body part index 5. Anything else counts as a release, which cancels the
                        // timed tears if it happens inside the two-second window.
                        held = grip != null && body != null
                               && ReferenceEquals(body.attachedTo, grip)
                               && body.bodyParts != null && body.bodyParts.Length > 5
                               && body.attachedLimb == body.bodyParts[5];
                        // The jaw is sampled on every tick while the dog is alive, held or not, so
                        // JawVelocity reflects the latest frames.
                        if (grip != null)
                            entry.SampleJaw(grip.position, jawTime);
                    }
                }

                Fired.Clear();
                // Tears are applied before the finish checks below, so a tick that drains the last
                // tear still applies it.
                entry.Timeline.Tick(now, held, Fired);
                for (int fired = 0; fired < Fired.Count; fired++)
                    Tear(entry, Fired[fired]);

                if (!entry.Timeline.IsFinished)
                    continue;
                // A finished entry with a plan is retired at once; Retire reports any cancelled
                // limbs to the network code along with those already torn.
                if (entry.HasPlan)
                {
                    Retire(entry);
                    Entries.RemoveAt(index);
                }
                else if (entry.FinishedAt < 0.0)
                {
                    entry.FinishedAt = now;
                }
                else if (now - entry.FinishedAt >= LatePlanSeconds)
                {
                    Entries.RemoveAt(index);
                }
            }
            Fired.Clear();
        }

        /// <summary>
        /// Drops every entry without Retire, so no cut is reported for plans still in flight.
        /// </summary>
        internal static void Clear()
        {
            Entries.Clear();
            Fired.Clear();
        }

        private static void Tear(Entry entry, BloodFXGibDogTearEvent tear)
        {
            // Nothing is applied before a plan is stored. If the pinned body is gone, the slot's
            // current dead body is used instead.
            if (!entry.HasPlan)
                return;
            DeadBodyInfo body = entry.Body;
            if (body == null)
                body = BodyOf(entry.Slot);
            BloodFXGibPartialBody.ApplyDogTear(body, entry.Plan, tear, entry.JawVelocity());
        }

        private static void Retire(Entry entry)
        {
            // Interrupt turns pending timed tears into cancelled ones; silent tears are never
            // cancelled. The report goes out only when a plan exists and at least one limb was
            // cancelled.
            entry.Timeline.Interrupt();
            if (!entry.HasPlan || entry.Timeline.CancelledMask == 0)
                return;
            BloodFXGibPartialNetwork.OnHostTearsCut(entry.Slot, entry.Plan.DeathId, entry.Timeline.TornMask);
        }

        private static bool IsStale(Entry entry, in BloodFXGibPartialMessage plan)
        {
            if (entry.HasPlan && entry.Plan.DeathId != plan.DeathId)
                return true;
            return entry.Pinned && (entry.Body == null || !ReferenceEquals(entry.Body, BodyOf(plan.Slot)));
        }

        private static Entry Find(int slot)
        {
            for (int index = 0; index < Entries.Count; index++)
            {
                if (Entries[index].Slot == slot)
                    return Entries[index];
            }
            return null;
        }

        /// <summary>
        /// Returns null when the round, the player array or the player is missing, or when the slot
        /// is out of range.
        /// </summary>
        private static DeadBodyInfo BodyOf(int slot)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null || slot < 0 || slot >= start.allPlayerScripts.Length)
                return null;
            return start.allPlayerScripts[slot] == null ? null : start.allPlayerScripts[slot].deadBody;
        }

        /// <summary>
        /// Per-slot state: pin, plan, timeline and a small ring buffer of jaw positions used for
        /// the tear velocity.
        /// </summary>
        private sealed class Entry
        {
            internal readonly int Slot;
            internal readonly BloodFXGibPartialDogTimeline Timeline = new BloodFXGibPartialDogTimeline();
            internal bool Pinned;
            internal MouthDogAI Dog;
            internal DeadBodyInfo Body;
            internal bool HasPlan;
            internal BloodFXGibPartialMessage Plan;
            /// <summary>
            /// Negative until Tick first sees the timeline finished without a plan.
            /// </summary>
            internal double FinishedAt = -1.0;
            private readonly Vector3[] _jawPositions = new Vector3[JawSamples];
            private readonly float[] _jawTimes = new float[JawSamples];
            private int _jawCount;
            private int _jawNext;

            internal Entry(int slot)
            {
                Slot = slot;
            }

            internal void SampleJaw(Vector3 position, float time)
            {
                _jawPositions[_jawNext] = position;
                _jawTimes[_jawNext] = time;
                // _jawNext wraps modulo JawSamples, so once four samples are held each new one
                // overwrites the oldest.
                _jawNext = (_jawNext + 1) % JawSamples;
                if (_jawCount < JawSamples)
                    _jawCount++;
            }

            internal Vector3 JawVelocity()
            {
                if (_jawCount < 2)
                    return Vector3.zero;
                // latest is the slot written last. oldest is index 0 until the buffer fills, then
                // the slot due to be overwritten; with four samples and _jawNext at 1, latest is 0
                // and oldest is 1, spanning three intervals.
                int latest = (_jawNext + JawSamples - 1) % JawSamples;
                int oldest = _jawCount < JawSamples ? 0 : _jawNext;
                float seconds = _jawTimes[latest] - _jawTimes[oldest];
                // Zero or negative elapsed time, such as two samples in one frame, gives zero
                // instead of a division; the negated comparison also catches NaN.
                if (!(seconds > 0.0f))
                    return Vector3.zero;
                return (_jawPositions[latest] - _jawPositions[oldest]) / seconds;
            }
        }
    }
}
