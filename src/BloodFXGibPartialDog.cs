/*
 * Tracks one dog grip on a dead body for each player slot, and turns the host's tear plan into
 * timed limb tears while the dog holds the body. OnPinned, OnStopped and OnPlan feed an entry's
 * BloodFXGibPartialDogTimeline. Tick runs each frame: it checks the grip, samples the jaw and
 * applies each tear the timeline fires through BloodFXGibPartialBody.ApplyDogTear. A stale or
 * finished entry is retired, and the network hears about cut-short tears when a stored plan lost
 * any. An entry that finishes without a plan lingers, so a late plan meets a finished timeline and
 * gets HideNow instead of a fresh start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The host's mouth dog tears. One entry per slot owns the pin, the tear timing and the plan, because
    /// the grip, the release and the plan arrive through separate callbacks in any order.
    /// </summary>
    internal static class BloodFXGibPartialDog
    {
        private const int JawSamples = 4;
        /// <summary>
        /// While the body is held, its attachedTo must be the dog's mouthGrip and its attachedLimb
        /// must be bodyParts[5]; any other hold counts as a release.
        /// </summary>
        private const int JawBodyPartIndex = 5;
        /// <summary>
        /// A finished entry that never got a plan is dropped this many seconds after Tick first
        /// sees it finished.
        /// </summary>
        private const double LatePlanSeconds = 10;

        /// <summary>
        /// The timeline's double clock and the float jaw sample times both read this same
        /// scene-relative time.
        /// </summary>
        private static double Clock => Time.timeSinceLevelLoad;

        /// <summary>
        /// There is at most one entry per slot, because each creation path first reuses the slot's
        /// entry or removes it.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>(4);
        /// <summary>
        /// Scratch list shared by all entries, cleared before each Timeline.Tick and after the loop
        /// so no event reaches the wrong entry.
        /// </summary>
        private static readonly List<BloodFXGibDogTearEvent> Fired = new List<BloodFXGibDogTearEvent>(2);

        private sealed class Entry
        {
            internal readonly int Slot;
            internal bool Pinned;
            internal MouthDogAI Dog;
            internal DeadBodyInfo Body;
            internal bool HasPlan;
            internal BloodFXGibPartialMessage Plan;
            /// <summary>
            /// _jawCount counts filled samples up to JawSamples, and _jawNext is the index the next
            /// sample overwrites.
            /// </summary>
            int _jawCount;
            int _jawNext;
            internal readonly BloodFXGibPartialDogTimeline Timeline = new BloodFXGibPartialDogTimeline();
            /// <summary>
            /// -1 means Tick has not yet seen this plan-less entry finished.
            /// </summary>
            internal double FinishedAt = -1;
            readonly Vector3[] _jawPositions = new Vector3[JawSamples];
            readonly float[] _jawTimes = new float[JawSamples];

            internal Entry(int slot)
            {
                Slot = slot;
            }

            internal void SampleJaw(Vector3 position, float time)
            {
                _jawPositions[_jawNext] = position;
                _jawTimes[_jawNext] = time;
                _jawNext = (_jawNext + 1) % JawSamples;
                if (_jawCount < JawSamples) _jawCount++;
            }

            // The jaw's velocity between the oldest and newest kept samples.
            internal Vector3 JawVelocity()
            {
                if (_jawCount < 2) return Vector3.zero;
                // Worked example with four slots: after five samples _jawNext is 1, so the newest
                // sample is index 0 and the oldest is index 1, the one due to be overwritten next.
                // Until the buffer fills, the oldest is index 0.
                int newest = (_jawNext + JawSamples - 1) % JawSamples;
                int oldest = _jawCount < JawSamples ? 0 : _jawNext;
                float dt = _jawTimes[newest] - _jawTimes[oldest];
                return dt > 0 ? (_jawPositions[newest] - _jawPositions[oldest]) / dt : Vector3.zero;
            }
        }

        internal static void OnPinned(MouthDogAI dog, DeadBodyInfo body)
        {
            if (dog == null || body == null) return;
            int slot = body.playerObjectId;
            Entry entry = Find(slot);
            // The same slot pinned to a different body is a new death, so the old entry is retired
            // and replaced before the pin is recorded.
            if (entry != null && entry.Pinned && entry.Body != body)
            {
                Retire(entry);
                Entries.Remove(entry);
                entry = null;
            }
            if (entry == null)
            {
                entry = new Entry(slot);
                Entries.Add(entry);
            }
            // A repeated pin on the same body keeps the first pin time, so tear offsets stay
            // measured from the first grip.
            if (entry.Pinned) return;
            entry.Pinned = true;
            entry.Dog = dog;
            entry.Body = body;
            entry.Timeline.OnPinned(Clock);
        }

        internal static void OnStopped(MouthDogAI dog)
        {
            // `is null` checks only the reference, so a destroyed dog object still matches the
            // entries that stored it.
            if (dog is null) return;
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                if (entry.Pinned && ReferenceEquals(entry.Dog, dog)) entry.Timeline.Interrupt();
            }
        }

        internal static BloodFXGibDogPlanAdmission OnPlan(in BloodFXGibPartialMessage plan, out bool interrupted)
        {
            Entry entry = Find(plan.Slot);
            // A plan for a different death, or a pin on a body the slot no longer has, starts over.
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
            // Read before the timeline runs, so a plan refused as a duplicate can be told apart
            // from a first plan refused after a break.
            bool hadPlan = entry.HasPlan;
            BloodFXGibDogPlanAdmission decision = entry.Timeline.OnPlan(in plan, Clock);
            // True only when the first plan for this entry is refused while the timeline is
            // already interrupted, for example because the dog stopped before any plan came.
            interrupted = decision == BloodFXGibDogPlanAdmission.Dropped && !hadPlan && entry.Timeline.Interrupted;
            if (decision == BloodFXGibDogPlanAdmission.Timed)
            {
                entry.HasPlan = true;
                entry.Plan = plan;
            }
            else if (entry.Timeline.IsFinished)
            {
                Entries.Remove(entry);
            }
            return decision;
        }

        internal static void Tick()
        {
            if (Entries.Count == 0) return;
            double now = Clock;
            float time = Time.timeSinceLevelLoad;
            // Walks backwards, so RemoveAt(i) does not shift entries that are still to be visited.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                Entry entry = Entries[i];
                bool stillPinned = false;
                if (entry.Pinned && !entry.Timeline.IsFinished)
                {
                    MouthDogAI dog = entry.Dog;
                    if (dog == null || dog.isEnemyDead)
                    {
                        // The dog is gone or dead without a stop call.
                        entry.Timeline.Interrupt();
                    }
                    else
                    {
                        Transform grip = dog.mouthGrip;
                        DeadBodyInfo body = entry.Body;
                        stillPinned = grip != null && body != null && body.attachedTo == grip && body.bodyParts != null
                            && body.bodyParts.Length > JawBodyPartIndex && body.attachedLimb == body.bodyParts[JawBodyPartIndex];
                        // The jaw is sampled whenever a grip exists, even after a release, so the
                        // velocity follows the latest jaw motion.
                        if (grip != null) entry.SampleJaw(grip.position, time);
                    }
                }
                Fired.Clear();
                // Entries that were never pinned still tick, so their silent tears fire and the
                // plan-without-pin timeout runs.
                entry.Timeline.Tick(now, stillPinned, Fired);
                for (int j = 0; j < Fired.Count; j++) Tear(entry, Fired[j]);
                if (entry.Timeline.IsFinished)
                {
                    // An entry with a plan is retired and dropped at once. One without a plan
                    // waits LatePlanSeconds: if first seen finished at 20.0 s, it is removed on
                    // the first tick at or after 30.0 s.
                    if (entry.HasPlan)
                    {
                        Retire(entry);
                        Entries.RemoveAt(i);
                    }
                    else if (entry.FinishedAt < 0)
                    {
                        entry.FinishedAt = now;
                    }
                    else if (now - entry.FinishedAt >= LatePlanSeconds)
                    {
                        Entries.RemoveAt(i);
                    }
                }
            }
            Fired.Clear();
        }

        internal static void Clear()
        {
            Entries.Clear();
            Fired.Clear();
        }

        private static void Tear(Entry entry, BloodFXGibDogTearEvent tear)
        {
            if (!entry.HasPlan) return;
            // Prefer the pinned body; fall back to the slot's body when it is gone.
            DeadBodyInfo body = entry.Body != null ? entry.Body : BodyOf(entry.Slot);
            BloodFXGibPartialBody.ApplyDogTear(body, in entry.Plan, tear, entry.JawVelocity());
        }

        private static void Retire(Entry entry)
        {
            // Interrupt moves still-pending timed tears into CancelledMask, but it does nothing on
            // a timeline that has already finished.
            entry.Timeline.Interrupt();
            // The network is told only when a stored plan lost at least one timed tear, and it is
            // given the limbs that did tear.
            if (entry.HasPlan && entry.Timeline.CancelledMask != BloodFXGibPartialLimb.None)
                BloodFXGibPartialNetwork.OnHostTearsCut(entry.Slot, entry.Plan.DeathId, entry.Timeline.TornMask);
        }

        private static bool IsStale(Entry entry, in BloodFXGibPartialMessage plan)
        {
            if (entry.HasPlan && entry.Plan.DeathId != plan.DeathId) return true;
            // A pinned entry is stale when its body is gone or is no longer the slot player's
            // deadBody.
            return entry.Pinned && (entry.Body == null || entry.Body != BodyOf(plan.Slot));
        }

        private static Entry Find(int slot)
        {
            for (int i = 0; i < Entries.Count; i++) if (Entries[i].Slot == slot) return Entries[i];
            return null;
        }

        private static DeadBodyInfo BodyOf(int slot)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Returns null for a missing round, a slot outside allPlayerScripts or an empty player
            // entry.
            if (sor == null || sor.allPlayerScripts == null || slot < 0 || slot >= sor.allPlayerScripts.Length) return null;
            return sor.allPlayerScripts[slot] != null ? sor.allPlayerScripts[slot].deadBody : null;
        }
    }
}
