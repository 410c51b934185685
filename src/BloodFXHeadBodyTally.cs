/*
 * Counts how many distinct slots have a head that qualifies: the slot index is zero or more,
 * pickup is not blocked, the head is insured, the slot is dead, and the slot has no insured body.
 * Each slot adds at most one to the total, however many qualifying heads share it. The caller
 * supplies the two slot predicates, and the pass is quadratic in the number of heads.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXHeadBodyTally
    {
        /// <summary>
        /// A null list returns 0. For example, heads on slots [2, 2, 5] that all qualify give 2,
        /// because the second head on slot 2 is skipped.
        /// </summary>
        internal static int CountAdded(IReadOnlyList<BloodFXHeadBodyState> heads,
            Predicate<int> slotIsDead, Predicate<int> slotHasInsuredBody)
        {
            if (heads == null) return 0;
            var added = 0;
            for (var i = 0; i < heads.Count; i++)
            {
                var head = heads[i];
                if (!Counts(in head, slotIsDead, slotHasInsuredBody)) continue;
                // Only an earlier head that also qualifies causes a skip, so a non-qualifying
                // first entry on a slot does not block a later qualifying one.
                if (CountedEarlier(heads, i, slotIsDead, slotHasInsuredBody)) continue;
                added++;
            }
            return added;
        }

        /// <summary>
        /// The &amp;&amp; chain short-circuits, so the two predicates are called only for
        /// non-negative slots of insured heads that allow pickup.
        /// </summary>
        private static bool Counts(in BloodFXHeadBodyState head, Predicate<int> slotIsDead,
            Predicate<int> slotHasInsuredBody)
        {
            return head.Slot >= 0 && !head.NoPickup && head.IsInsured
                && slotIsDead(head.Slot) && !slotHasInsuredBody(head.Slot);
        }

        private static bool CountedEarlier(IReadOnlyList<BloodFXHeadBodyState> heads, int index,
            Predicate<int> slotIsDead, Predicate<int> slotHasInsuredBody)
        {
            var slot = heads[index].Slot;
            for (var j = 0; j < index; j++)
                if (heads[j].Slot == slot)
                {
                    var earlier = heads[j];
                    if (Counts(in earlier, slotIsDead, slotHasInsuredBody)) return true;
                }
            return false;
        }
    }
}
