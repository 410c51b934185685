/*
 * Removes every reference to one head from enemy state. Detach reaches bugs only through the
 * delegates held in BloodFXHeadBodyBugAccess. It clears each bug that carries or targets the head,
 * removes nest entries whose item is the head, and removes every occurrence of the given
 * candidate. The counts come back in a BloodFXHeadBodyDetachment.
 */
namespace TelviVia.Experience.BloodFX
{
    using System;
    using System.Collections.Generic;

    // Makes hoarding bugs and their nests let go of a head.

    // Reads and clears what a bug carries and walks to, through delegates.
    internal sealed class BloodFXHeadBodyBugAccess<THead, TBug, TEntry>
        where THead : class
        where TBug : class
        where TEntry : class
    {
        // What a bug carries, what it is walking to, and the head a nest entry stands for.
        internal BloodFXHeadBodyBugAccess(
            Func<TBug, TEntry> heldEntry,
            Action<TBug> clearHeld,
            Func<TBug, THead> target,
            Action<TBug> clearTarget,
            Func<TEntry, THead> entryItem)
        {
            // Each delegate is checked once here, so Detach can call any of them without a null
            // check. A null one throws ArgumentNullException at construction.
            HeldEntry = heldEntry ?? throw new ArgumentNullException(nameof(heldEntry));
            ClearHeld = clearHeld ?? throw new ArgumentNullException(nameof(clearHeld));
            Target = target ?? throw new ArgumentNullException(nameof(target));
            ClearTarget = clearTarget ?? throw new ArgumentNullException(nameof(clearTarget));
            EntryItem = entryItem ?? throw new ArgumentNullException(nameof(entryItem));
        }

        internal readonly Func<TBug, TEntry> HeldEntry;
        internal readonly Action<TBug> ClearHeld;
        internal readonly Func<TBug, THead> Target;
        internal readonly Action<TBug> ClearTarget;
        internal readonly Func<TEntry, THead> EntryItem;
    }

    // How much letting go of one head changed.
    internal readonly struct BloodFXHeadBodyDetachment
    {
        /// <summary>
        /// Detach returns default, with all four counts zero, when it has no head or no access.
        /// </summary>
        internal BloodFXHeadBodyDetachment(int heldCleared, int targetsCleared, int nestEntriesRemoved, int candidatesRemoved)
        {
            HeldCleared = heldCleared;
            TargetsCleared = targetsCleared;
            NestEntriesRemoved = nestEntriesRemoved;
            CandidatesRemoved = candidatesRemoved;
        }

        internal readonly int HeldCleared;
        internal readonly int TargetsCleared;
        internal readonly int NestEntriesRemoved;
        internal readonly int CandidatesRemoved;

        /// <summary>
        /// CandidatesRemoved is left out, so a detach that only removed candidates reports false.
        /// </summary>
        internal bool TouchedBugs => HeldCleared > 0 || TargetsCleared > 0 || NestEntriesRemoved > 0;
    }

    internal static class BloodFXHeadBodyEnemies
    {
        // Null lists are skipped.
        internal static BloodFXHeadBodyDetachment Detach<THead, TBug, TEntry, TCandidate>(
            THead head,
            TCandidate candidate,
            IReadOnlyList<TBug> bugs,
            BloodFXHeadBodyBugAccess<THead, TBug, TEntry> access,
            List<TEntry> nestEntries,
            List<TCandidate> candidates)
            where THead : class
            where TBug : class
            where TEntry : class
            where TCandidate : class
        {
            // With no head, no bug could match, and with no access the bugs can't be read, so
            // nothing is changed.
            if (head == null || access == null)
            {
                return default;
            }

            // A bug carrying the head lets go of it, and one walking to it stops.
            var heldCleared = 0;
            var targetsCleared = 0;
            if (bugs != null)
            {
                // One bug may both carry and target the head; it then adds one to each counter.
                for (var index = 0; index < bugs.Count; index++)
                {
                    var bug = bugs[index];
                    if (bug == null)
                    {
                        continue;
                    }

                    var held = access.HeldEntry(bug);
                    // THead is constrained to class, so == here compares references.
                    if (held != null && access.EntryItem(held) == head)
                    {
                        access.ClearHeld(bug);
                        heldCleared++;
                    }

                    if (access.Target(bug) == head)
                    {
                        access.ClearTarget(bug);
                        targetsCleared++;
                    }
                }
            }

            var nestRemoved = 0;
            if (nestEntries != null)
            {
                // Walking backwards keeps RemoveAt from shifting entries not yet visited, so every
                // matching entry goes. For example, [head, other, head] removes index 2, keeps
                // index 1, removes index 0, and counts 2.
                for (var index = nestEntries.Count - 1; index >= 0; index--)
                {
                    var entry = nestEntries[index];
                    if (entry != null && access.EntryItem(entry) == head)
                    {
                        nestEntries.RemoveAt(index);
                        nestRemoved++;
                    }
                }
            }

            var removed = 0;
            // A null candidate removes nothing. Every occurrence is removed, matched by reference
            // and walked backwards for the same reason as the nest loop.
            if (candidates != null && candidate != null)
            {
                for (var index = candidates.Count - 1; index >= 0; index--)
                {
                    if (ReferenceEquals(candidates[index], candidate))
                    {
                        candidates.RemoveAt(index);
                        removed++;
                    }
                }
            }

            return new BloodFXHeadBodyDetachment(heldCleared, targetsCleared, nestRemoved, removed);
        }
    }
}
