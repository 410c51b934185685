using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // Creature streams are addressed by caller-chosen keys. The ledger caps them on two axes:
    // a fleet-wide `Max` and a smaller per-creature cap, so one creature can never claim the
    // whole fleet. Eviction is distance-first: a stream is ranked by how close the viewer is,
    // so a nearby insert cannot evict the nearest stream while a far one survives.
    // Runtime-agnostic: the source is an opaque class and expiry uses the caller's clock.
    internal sealed class BloodFXCreatureStreamLedger<TSource> where TSource : class
    {
        private sealed class Entry
        {
            internal int Key;
            internal int CreatureId;
            internal TSource Source;
            internal float Distance;
            internal double LastActivityAt;
            internal double LastBeatAt;
            internal float LastBeatIntensity;
            internal double NextDecalAt;
            internal int DecalSpraysUsed;
        }

        private readonly List<Entry> _entries = new List<Entry>(32);

        internal int Count { get { return _entries.Count; } }

        internal bool IsOpen(int key)
        {
            return IndexOf(key) >= 0;
        }

        internal int CountFor(int creatureId)
        {
            int count = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].CreatureId == creatureId) count++;
            }
            return count;
        }

        // Reopening an active key replaces the stream in place. Every refusal is decided
        // before anything is removed, so a refusal never ends unrelated streams.
        internal bool TryBegin(
            int key, int creatureId, TSource source, bool sourceAlive, bool poseValid,
            float viewerDistance, double now, in BloodFXCreatureStreamSettings settings,
            bool chuteAvailable, List<BloodFXCreatureStreamEnded> ended,
            out BloodFXCreatureStreamRefusal refusal)
        {
            refusal = BloodFXCreatureStreamLedger.Precheck(settings, chuteAvailable, sourceAlive && source != null);
            if (refusal != BloodFXCreatureStreamRefusal.Accepted) return false;
            if (!poseValid)
            {
                refusal = BloodFXCreatureStreamRefusal.InvalidPose;
                return false;
            }

            int existing = IndexOf(key);
            int otherBodiesOfCreature = CountFor(creatureId);
            // A restart of the same key for the same creature does not count the stream being
            // replaced against the per-creature cap.
            if (existing >= 0 && _entries[existing].CreatureId == creatureId) otherBodiesOfCreature--;
            if (otherBodiesOfCreature >= settings.PerCreature)
            {
                refusal = BloodFXCreatureStreamRefusal.CreatureCap;
                return false;
            }

            float distance = SanitizeDistance(viewerDistance);
            int countAfterReplacement = _entries.Count - (existing >= 0 ? 1 : 0);
            // Streams that must go so the newcomer fits under Max; with Max 8 and 8 other streams
            // this is 1, with 10 others it is 3.
            int over = countAfterReplacement >= settings.Max ? countAfterReplacement - settings.Max + 1 : 0;
            // Admission control: only the streams *farther* than the newcomer are candidates,
            // so a nearby burst cannot seize eviction rights over a distant stream. The ledger
            // decides both outcomes before changing anything.
            if (over > 0 && CountFartherThan(distance, existing) < over)
            {
                refusal = BloodFXCreatureStreamRefusal.GlobalCap;
                return false;
            }

            // The replaced stream is removed before eviction so FarthestIndex never picks it and
            // the farther count computed above stays exact.
            if (existing >= 0) RemoveAt(existing, "restarted", ended);
            // Each pass recomputes the farthest entry because RemoveAt shifts indices; ties evict
            // the higher key first.
            for (int i = 0; i < over; i++) RemoveAt(FarthestIndex(), "evicted (far)", ended);

            _entries.Add(new Entry
            {
                Key = key, CreatureId = creatureId, Source = source, Distance = distance,
                LastActivityAt = now, LastBeatAt = double.NegativeInfinity,
                LastBeatIntensity = 0f, NextDecalAt = double.NegativeInfinity, DecalSpraysUsed = 0,
            });
            return true;
        }

        internal bool TryPulse(
            int key, float intensity, double now, double decalRoll, bool viewerInRange,
            in BloodFXCreatureStreamSettings settings, out BloodFXCreatureStreamBeat beat)
        {
            int index = IndexOf(key);
            if (index < 0) { beat = default(BloodFXCreatureStreamBeat); return false; }

            Entry entry = _entries[index];
            float clamped = BloodFXCreatureStreamLedger.ClampIntensity(intensity);
            entry.LastActivityAt = now;
            entry.LastBeatAt = now;
            entry.LastBeatIntensity = clamped;

            // A stream sprays at most 4 decals in its lifetime, at least 0.25 s apart, and only
            // while its distance rank is inside the decal stream budget.
            bool spray = viewerInRange
                && entry.DecalSpraysUsed < 4
                && now >= entry.NextDecalAt
                && DistanceRank(index) < settings.DecalStreams
                && decalRoll < BloodFXCreatureStreamLedger.DecalChance(clamped);
            if (spray)
            {
                entry.DecalSpraysUsed++;
                entry.NextDecalAt = now + 0.25;
            }

            beat = new BloodFXCreatureStreamBeat(
                BloodFXCreatureStreamLedger.BeatParticles(clamped, settings.EmissionMultiplier),
                spray,
                BloodFXCreatureStreamLedger.Level(clamped, 0.0),
                clamped);
            return true;
        }

        // A stream that was opened but has not beaten yet holds a low foam level.
        internal float EmissionLevel(int key, double now)
        {
            int index = IndexOf(key);
            if (index < 0) return 0f;
            Entry entry = _entries[index];
            // The 0.08 foam level applies only until the first TryPulse sets LastBeatAt.
            return double.IsNegativeInfinity(entry.LastBeatAt)
                ? 0.08f
                : BloodFXCreatureStreamLedger.Level(entry.LastBeatIntensity, now - entry.LastBeatAt);
        }

        // Distance is the eviction input, so it is kept current independently of beats.
        internal void UpdateDistance(int key, float viewerDistance)
        {
            int index = IndexOf(key);
            if (index >= 0) _entries[index].Distance = SanitizeDistance(viewerDistance);
        }

        internal bool End(int key)
        {
            // Unlike RemoveAt, End reports nothing to an ended list.
            int index = IndexOf(key);
            if (index < 0) return false;
            _entries.RemoveAt(index);
            return true;
        }

        internal void ClearAll(string reason, List<BloodFXCreatureStreamEnded> ended)
        {
            // Reverse order matches the order Tick reports removals in.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (ended != null) ended.Add(new BloodFXCreatureStreamEnded(_entries[i].Key, reason));
            }
            _entries.Clear();
        }

        // `sourceAlive` lets the caller report a source that was destroyed without ending its
        // stream; the age test then ends a stream after 30 s without activity.
        internal void Tick(double now, Func<TSource, bool> sourceAlive, List<BloodFXCreatureStreamEnded> ended)
        {
            // Iterating backwards keeps indices valid across RemoveAt.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                // A null callback skips the liveness test, leaving only the idle timeout.
                if (sourceAlive != null && !sourceAlive(entry.Source))
                {
                    RemoveAt(i, "source destroyed", ended);
                    continue;
                }
                // Any beat or restart refreshes LastActivityAt; distance updates do not.
                if (now - entry.LastActivityAt >= 30.0)
                {
                    RemoveAt(i, "idle timeout", ended);
                }
            }
        }

        private int IndexOf(int key)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Key == key) return i;
            }
            return -1;
        }

        // Rank drives the decal budget, and a tie resolves on key so the same streams
        // always win.
        private int DistanceRank(int index)
        {
            Entry self = _entries[index];
            int rank = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (i == index) continue;
                Entry other = _entries[i];
                // Rank 0 is the nearest stream; a rank below DecalStreams means the stream is
                // among the nearest DecalStreams streams.
                if (other.Distance < self.Distance
                    || (other.Distance == self.Distance && other.Key < self.Key))
                {
                    rank++;
                }
            }
            return rank;
        }

        private int CountFartherThan(float distance, int skipIndex)
        {
            int count = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                // skipIndex excludes the stream being replaced, which is removed before eviction;
                // -1 skips nothing.
                if (i != skipIndex && _entries[i].Distance > distance) count++;
            }
            return count;
        }

        private int FarthestIndex()
        {
            int farthest = -1;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (farthest < 0)
                {
                    farthest = i;
                    continue;
                }
                Entry candidate = _entries[i];
                Entry best = _entries[farthest];
                if (candidate.Distance > best.Distance
                    || (candidate.Distance == best.Distance && candidate.Key > best.Key))
                {
                    farthest = i;
                }
            }
            // Returns -1 only on an empty list, which TryBegin never reaches because it only
            // evicts when over is positive.
            return farthest;
        }

        private void RemoveAt(int index, string reason, List<BloodFXCreatureStreamEnded> ended)
        {
            if (ended != null) ended.Add(new BloodFXCreatureStreamEnded(_entries[index].Key, reason));
            _entries.RemoveAt(index);
        }

        private static float SanitizeDistance(float distance)
        {
            // Zero, negative, infinite and NaN distances all become 0, treating the stream as
            // nearest so it is evicted last.
            return distance > 0f && !float.IsInfinity(distance) ? distance : 0f;
        }
    }
}
