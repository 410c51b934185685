/*
 * Hooks the game's local footstep to drive footprint printing, and holds three supports for it:
 * per-sender token buckets that limit incoming marks, a fixed ring of recent contacts that can be
 * replayed at their current age, and the decal renderer. The renderer's Place prunes destroyed
 * prints, asks the ledger to make room, parks what it recycled, then reuses a parked print of the
 * same prefab or instantiates a new one. After the first successful placement a tick expires,
 * trims and re-fades live prints and destroys parked ones beyond the budget, so live plus parked
 * is held to the configured budget.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
namespace TelviVia.Experience.BloodFX
{
    // Owner-step printing rides the game's own local footstep, so every surface prints
    // one mark per step.
    [HarmonyPatch]
    internal static class BloodFXFootprintPatches
    {
        /// <summary>
        /// Runs after each call of the game's PlayFootstepLocal and hands the player instance on
        /// unchanged; no check of which player stepped is made here.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepLocal"), HarmonyPostfix]
        private static void PlayFootstepLocalPostfix(PlayerControllerB __instance)
        {
            BloodFXFootprints.OnOwnerFootstep(__instance);
        }
    }

    /// <summary>
    /// Per-sender token buckets for footprint marks: a burst of 8, refilled at 5 per second.
    /// </summary>
    internal sealed class BloodFXFootprintBuckets
    {
        internal const double TokensPerSecond = 5d;
        internal const double Burst = 8d;

        /// <summary>Whether to accept one more MARK from this sender right now.</summary>
        internal bool TryTake(ulong sender, double now)
        {
            if (!_buckets.TryGetValue(sender, out Bucket bucket))
            {
                // A sender seen for the first time starts with a full burst, so its first 8 marks
                // are accepted at once.
                bucket = new Bucket { Tokens = Burst, LastRefill = now };
                _buckets[sender] = bucket;
            }
            double elapsed = now - bucket.LastRefill;
            // Refill is proportional to elapsed time and capped at Burst: a bucket at 0 tokens
            // gets 2.5 after 0.5 s, so two marks pass and 0.5 is left. A repeated or earlier
            // timestamp neither refills nor moves LastRefill.
            if (elapsed > 0d)
            {
                bucket.Tokens = Math.Min(Burst, bucket.Tokens + elapsed * TokensPerSecond);
                bucket.LastRefill = now;
            }
            // A fractional balance below one rejects the mark without spending anything.
            if (bucket.Tokens < 1d)
            {
                return false;
            }
            bucket.Tokens -= 1d;
            return true;
        }

        /// <summary>
        /// After removal the sender's next TryTake starts again from a full burst.
        /// </summary>
        internal void Remove(ulong sender)
        {
            _buckets.Remove(sender);
        }

        internal void Clear()
        {
            _buckets.Clear();
        }

        /// <summary>
        /// A reference type, so changes made through the local fetched in TryTake land in the
        /// stored bucket without writing it back.
        /// </summary>
        private sealed class Bucket
        {
            internal double Tokens;
            internal double LastRefill;
        }

        private readonly Dictionary<ulong, Bucket> _buckets = new Dictionary<ulong, Bucket>(8);
    }

    /// <summary>
    /// Recent footprint contacts with the time each landed, so prints can be replayed at
    /// their current age.
    /// </summary>
    /// <remarks>Holds at most 256 contacts; adding beyond the capacity drops the oldest.</remarks>
    internal sealed class BloodFXFootprintRing
    {
        /// <summary>
        /// _head is the slot of the oldest contact; the _count live entries run from there and wrap
        /// around the 256-slot arrays.
        /// </summary>
        private int _head;
        private int _count;

        internal int Count
        {
            get { return _count; }
        }

        /// <summary>Append, dropping the oldest entries so at most the capacity remain.</summary>
        internal void Add(in BloodFXFootprintContact contact, double now, int capacity)
        {
            // Capacity is clamped to 0..256; zero or less empties the ring and stores nothing.
            int limit = Math.Min(Math.Max(0, capacity), _contacts.Length);
            if (limit == 0)
            {
                Clear();
                return;
            }
            // Room is made before writing, so at capacity 10 with 10 stored the oldest goes and
            // the count returns to 10; if the capacity has shrunk since the last call, several
            // drop at once.
            DropOldestDownTo(limit - 1);
            // The slot just past the newest, wrapping: head 250 with 10 stored writes to slot 4.
            int slot = (_head + _count) % _contacts.Length;
            _contacts[slot] = contact;
            _times[slot] = now;
            _count++;
        }

        /// <summary>Every entry still within <paramref name="lifetimeSeconds"/>, oldest first.</summary>
        internal void Collect(double now, double lifetimeSeconds, List<BloodFXAgedFootprint> into)
        {
            for (int i = 0; i < _count; i++)
            {
                int slot = (_head + i) % _contacts.Length;
                // Age is clamped at zero so a contact stamped after now reads as brand new.
                double age = Math.Max(0d, now - _times[slot]);
                // Expired contacts are only skipped; they stay stored until dropped by a later Add
                // or by Clear.
                if (BloodFXFootprintLedger.IsExpired(age, lifetimeSeconds))
                {
                    continue;
                }
                into.Add(new BloodFXAgedFootprint(in _contacts[slot], (float)age));
            }
        }

        internal void Clear()
        {
            // Times are left as they are; with _count at zero they are unreachable.
            Array.Clear(_contacts, 0, _contacts.Length);
            _head = 0;
            _count = 0;
        }

        private void DropOldestDownTo(int keep)
        {
            while (_count > keep)
            {
                // The freed slot is reset to default before the head moves past it.
                _contacts[_head] = default;
                _head = (_head + 1) % _contacts.Length;
                _count--;
            }
        }

        private readonly BloodFXFootprintContact[] _contacts =
            new BloodFXFootprintContact[256];

        private readonly double[] _times = new double[256];
    }

    /// <summary>
    /// The on-ground print surface: decal projectors pooled per prefab, fading and
    /// budget-recycled, each placed under the frame it was printed in.
    /// </summary>
    internal static class BloodFXFootprintRenderer
    {
        /// <summary>
        /// Depth of every projector's box along its projection axis, in metres.
        /// </summary>
        private const float ProjectorDepth = 0.2f;

        // The projector's pivot sits this far short of half its depth.
        private const float FrontMargin = 0.03f;

        // Prefabs whose projector is smaller than this are skipped.
        private const float MinimumAuthoredSize = 0.01f;

        /// <summary>
        /// Used when the configuration entry is missing.
        /// </summary>
        private const float DefaultLifetimeSeconds = 45f;
        private const int DefaultBudget = 64;

        // Live + parked together are kept within the configured budget.
        private static readonly BloodFXFootprintLedger<Print> Live = new BloodFXFootprintLedger<Print>();

        /// <summary>
        /// Parked holds deactivated prints awaiting reuse by the same prefab; Released is scratch
        /// that ledger calls fill and ParkReleased or Clear empties.
        /// </summary>
        private static readonly List<Print> Parked = new List<Print>(16);
        private static readonly List<Print> Released = new List<Print>(16);

        /// <summary>
        /// Matches prints whose GameObject Unity has already destroyed elsewhere.
        /// </summary>
        private static readonly Predicate<Print> IsGone = print => print.Root == null;
        private static readonly Action TickAction = Tick;

        /// <summary>
        /// Keeps the tick registered at most once, on the first placed print.
        /// </summary>
        private static bool _tickAdded;
        /// <summary>
        /// Limits the unusable-prefab warning to a single log line.
        /// </summary>
        private static bool _badPrefabLogged;

        internal static int LiveCount
        {
            get { return Live.Count; }
        }

        private static int Budget
        {
            // A configured 300 becomes 256 and -5 becomes 0, which makes Place refuse every print.
            get { return Mathf.Clamp(BloodFXBootstrap.FootprintBudget?.Value ?? DefaultBudget, 0, BloodFXFootprintLedger.MaxBudget); }
        }

        private static double LifetimeSeconds
        {
            // Not clamped: a lifetime of zero or less counts as expired, so Place refuses
            // everything.
            get { return BloodFXBootstrap.FootprintLifetimeSeconds?.Value ?? DefaultLifetimeSeconds; }
        }

        /// <summary>
        /// Place one projector under <paramref name="frame"/> at the given frame-local pose and
        /// age. Returns false -- with nothing visible -- when the budget, the age or the prefab
        /// rules it out.
        /// </summary>
        internal static bool Place(BloodFXFoot foot, Transform frame,
            Vector3 localPosition, Quaternion localRotation, float intensity, double ageSeconds)
        {
            int budget = Budget;
            double lifetime = LifetimeSeconds;
            // A replayed print arrives with its real age; one already past the lifetime is not
            // shown at all.
            if (budget <= 0 || BloodFXFootprintLedger.IsExpired(ageSeconds, lifetime))
            {
                return false;
            }
            GameObject[] prefabs = foot == BloodFXFoot.Left
                ? BloodFXAssets.FootprintLeftPrefabs
                : BloodFXAssets.FootprintRightPrefabs;
            if (prefabs.Length == 0)
            {
                return false;
            }
            // A random variant per print; the integer Range excludes its upper bound.
            GameObject prefab = prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
            if (prefab == null)
            {
                return false;
            }

            // Order matters: destroyed prints are dropped first so they do not count, the ledger
            // then recycles the oldest down to budget - 1, and those are parked so Acquire can
            // reuse one of the same prefab. At budget 64 with 64 live, the oldest is parked and
            // may come straight back as this print.
            Prune();
            Live.MakeRoom(budget, Released);
            ParkReleased();
            Print print = Acquire(prefab, budget);
            if (print == null)
            {
                return false;
            }

            Transform transform = print.Root.transform;
            // Parenting to the frame makes the print move with it; the frame-local pose is
            // converted by BloodFXRigidFrame.ToWorld and set in world space.
            transform.SetParent(frame != null ? frame : BloodFXAssets.DecalRoot, false);
            transform.SetPositionAndRotation(
                BloodFXRigidFrame.ToWorld(frame, localPosition),
                BloodFXRigidFrame.ToWorld(frame, localRotation));

            // Fade is computed at the print's current age, so a replayed print shows already
            // partly faded.
            float fade = BloodFXFootprintLedger.FadeFactor(ageSeconds, lifetime, intensity);
            Configure(print, fade);
            print.Root.SetActive(true);
            // Creation time is back-dated by the age so later ticks continue the same curve: Now
            // 100, age 10 gives 90; with a 45 s lifetime the fade starts at 117 and reaches
            // nothing at 135.
            Live.Add(print, BloodFXFootprints.Now - ageSeconds, intensity, fade);

            if (!_tickAdded)
            {
                _tickAdded = true;
                BloodFXRuntimeDriver.AddTick(TickAction);
            }
            return true;
        }

        /// <summary>Remove and destroy every print.</summary>
        internal static void Clear()
        {
            // Live prints go through Released and are destroyed rather than parked.
            Live.Drain(Released);
            for (int i = 0; i < Released.Count; i++)
            {
                Destroy(Released[i]);
            }
            Released.Clear();
            for (int i = 0; i < Parked.Count; i++)
            {
                Destroy(Parked[i]);
            }
            Parked.Clear();
        }

        private sealed class Print
        {
            internal readonly GameObject Prefab;
            internal readonly GameObject Root;
            internal readonly DecalProjector Projector;
            internal readonly Vector2 Authored;

            internal Print(GameObject prefab, GameObject root, DecalProjector projector, Vector2 authored)
            {
                Prefab = prefab;
                Root = root;
                Projector = projector;
                Authored = authored;
            }
        }

        private static void Tick()
        {
            int budget = Budget;
            // With no live prints only the parked trim below runs.
            if (Live.Count > 0)
            {
                double now = BloodFXFootprints.Now;
                double lifetime = LifetimeSeconds;
                Prune();
                // Expiry first, then a trim in case the budget was lowered; both recycled sets are
                // parked.
                Live.Expire(now, lifetime, Released);
                Live.Trim(budget, Released);
                ParkReleased();

                for (int i = 0; i < Live.Count; i++)
                {
                    // fadeFactor is written only when the computed value changed, so fully solid
                    // prints are left untouched.
                    if (!Live.TryRefreshFade(i, now, lifetime, out float fade))
                    {
                        continue;
                    }
                    Live.ItemAt(i).Projector.fadeFactor = fade;
                }
            }
            // Parked prints are destroyed from the end until live plus parked fits the budget;
            // this still runs after all prints expire or the budget drops.
            while (Parked.Count > 0 && Live.Count + Parked.Count > budget)
            {
                Destroy(Parked[Parked.Count - 1]);
                Parked.RemoveAt(Parked.Count - 1);
            }
        }

        private static Print Acquire(GameObject prefab, int budget)
        {
            // A parked print of the same prefab is reused without a budget check, since it was
            // already counted.
            for (int i = Parked.Count - 1; i >= 0; i--)
            {
                Print parked = Parked[i];
                if (parked.Prefab != prefab)
                {
                    continue;
                }
                Parked.RemoveAt(i);
                return parked;
            }

            // No parked print of this prefab: make room by destroying parked prints of others.
            while (Parked.Count > 0 && Live.Count + Parked.Count >= budget)
            {
                Destroy(Parked[Parked.Count - 1]);
                Parked.RemoveAt(Parked.Count - 1);
            }
            // When destroying parked prints could not free a place, nothing is created.
            if (Live.Count + Parked.Count >= budget)
            {
                return null;
            }

            GameObject root = UnityEngine.Object.Instantiate(prefab, BloodFXAssets.DecalRoot, false);
            DecalProjector projector = root.GetComponent<DecalProjector>();
            // A prefab without a projector measures as zero and is rejected below.
            Vector2 authored = projector != null ? AuthoredSize(projector) : Vector2.zero;
            if (authored.x < MinimumAuthoredSize || authored.y < MinimumAuthoredSize)
            {
                if (!_badPrefabLogged)
                {
                    _badPrefabLogged = true;
                    BloodFXBootstrap.Log?.LogWarning(
                        "[TelviVia.BloodFX] Footprint prefab '" + prefab.name +
                        "' has no usable projector size " +
                        $"({authored.x:0.###} x {authored.y:0.###} m); its prints are skipped.");
                }
                UnityEngine.Object.Destroy(root);
                return null;
            }
            return new Print(prefab, root, projector, authored);
        }

        // Raw size, times the lossy scale when the projector inherits the hierarchy's scale.
        private static Vector2 AuthoredSize(DecalProjector projector)
        {
            Vector3 raw = projector.size;
            if (projector.scaleMode == DecalScaleMode.InheritFromHierarchy)
            {
                Vector3 scale = projector.transform.lossyScale;
                // Absolute values so a negative scale still yields a positive size.
                return new Vector2(Mathf.Abs(raw.x * scale.x), Mathf.Abs(raw.y * scale.y));
            }
            return new Vector2(Mathf.Abs(raw.x), Mathf.Abs(raw.y));
        }

        private static void Configure(Print print, float fade)
        {
            DecalProjector projector = print.Projector;
            // The measured size is baked into the projector and ScaleInvariant stops the frame's
            // scale from stretching it; the pivot works out to 0.1 - 0.03 = 0.07 along depth.
            projector.size = new Vector3(print.Authored.x, print.Authored.y, ProjectorDepth);
            projector.pivot = new Vector3(0f, 0f, ProjectorDepth * 0.5f - Mathf.Min(FrontMargin, ProjectorDepth * 0.5f));
            projector.scaleMode = DecalScaleMode.ScaleInvariant;

            // Every decal layer.
            projector.decalLayerMask = DecalLayerEnum.Everything;

            // Angle fade off.
            projector.startAngleFade = 180f;
            projector.endAngleFade = 180f;

            projector.fadeFactor = fade;
        }

        private static void Prune()
        {
            // Prints destroyed elsewhere are dropped from the ledger; their objects are gone, so
            // the matches are discarded rather than parked.
            if (Live.RemoveWhere(IsGone, Released) > 0)
            {
                Released.Clear();
            }
            for (int i = Parked.Count - 1; i >= 0; i--)
            {
                if (Parked[i].Root == null)
                {
                    Parked.RemoveAt(i);
                }
            }
        }

        private static void ParkReleased()
        {
            for (int i = 0; i < Released.Count; i++)
            {
                Print print = Released[i];
                // A released print whose object was destroyed is dropped instead of parked.
                if (print.Root == null)
                {
                    continue;
                }
                // Deactivated and moved back under DecalRoot so a parked print no longer follows
                // the frame it was printed in.
                print.Root.SetActive(false);
                print.Root.transform.SetParent(BloodFXAssets.DecalRoot, false);
                Parked.Add(print);
            }
            Released.Clear();
        }

        private static void Destroy(Print print)
        {
            // Skips prints Unity has already destroyed.
            if (print.Root != null)
            {
                UnityEngine.Object.Destroy(print.Root);
            }
        }
    }
}
