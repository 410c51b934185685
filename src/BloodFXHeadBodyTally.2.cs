/*
 * Decides which heads count for their dead players. BloodFXHeadBodyState snapshots where a head is
 * and who holds it, and IsInsured turns that snapshot into yes or no. BloodFXHeadBodyTally counts
 * dead players whose body is not insured but who have an insured head, counting each slot at most
 * once.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXHeadBodyState
    {
        internal readonly int Slot;
        internal readonly bool ParentedToShip;
        internal readonly bool InElevator;
        internal readonly bool InsideShipBounds;
        internal readonly bool Held;
        internal readonly bool HolderInElevator;
        internal readonly bool HeldByEnemy;
        internal readonly bool MovedByEnemy;

        internal BloodFXHeadBodyState(
            int slot,
            bool parentedToShip,
            bool inElevator,
            bool insideShipBounds,
            bool held,
            bool holderInElevator,
            bool heldByEnemy,
            bool movedByEnemy)
        {
            Slot = slot;
            ParentedToShip = parentedToShip;
            InElevator = inElevator;
            InsideShipBounds = insideShipBounds;
            Held = held;
            HolderInElevator = holderInElevator;
            HeldByEnemy = heldByEnemy;
            MovedByEnemy = movedByEnemy;
        }

        /// <summary>
        /// The checks run in priority order. A head held by an enemy never counts, even inside the
        /// ship. One moved by an enemy and lying loose counts only inside the ship bounds. One
        /// parented to the ship and not held counts. After that, being in the elevator or ship
        /// bounds counts.
        /// </summary>
        internal bool IsInsured
        {
            get
            {
                if (HeldByEnemy)
                {
                    return false;
                }
                if (MovedByEnemy && !Held)
                {
                    return InsideShipBounds;
                }
                if (ParentedToShip && !Held)
                {
                    return true;
                }
                if (InElevator || InsideShipBounds)
                {
                    return true;
                }
                // Last, a head held by someone in the elevator counts; a head held outside both
                // the elevator and the ship bounds does not.
                return Held && HolderInElevator;
            }
        }
    }

    // Counts the insured heads of dead players whose bodies are not insured, once per player.
    internal static class BloodFXHeadBodyTally
    {
        /// <summary>
        /// A null list gives 0. Example: heads for slots 2, 2 and 5, with slot 2 dead with an
        /// uninsured body and slot 5 alive, give 1.
        /// </summary>
        internal static int CountAdded(
            IReadOnlyList<BloodFXHeadBodyState> heads,
            Predicate<int> slotIsDead,
            Predicate<int> slotHasInsuredBody)
        {
            if (heads == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < heads.Count; i++)
            {
                BloodFXHeadBodyState head = heads[i];
                if (!Counts(head, slotIsDead, slotHasInsuredBody))
                {
                    continue;
                }
                if (CountedEarlier(heads, i, slotIsDead, slotHasInsuredBody))
                {
                    continue;
                }
                count++;
            }
            return count;
        }

        private static bool Counts(in BloodFXHeadBodyState head, Predicate<int> slotIsDead, Predicate<int> slotHasInsuredBody)
        {
            // Negative slots drop out before the predicates run, so the predicates never see a
            // negative index.
            return head.Slot >= 0
                && head.IsInsured
                && slotIsDead(head.Slot)
                && !slotHasInsuredBody(head.Slot);
        }

        // One player with two loose heads still counts once.
        private static bool CountedEarlier(
            IReadOnlyList<BloodFXHeadBodyState> heads,
            int index,
            Predicate<int> slotIsDead,
            Predicate<int> slotHasInsuredBody)
        {
            int slot = heads[index].Slot;
            // Only earlier heads are scanned, so the first qualifying head of a slot is the one
            // counted; the work grows with the square of the list length.
            for (int i = 0; i < index; i++)
            {
                if (heads[i].Slot == slot && Counts(heads[i], slotIsDead, slotHasInsuredBody))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
