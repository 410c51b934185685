using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Keyed free-list banks for pooled object instances.
    /// Exhaustion may allocate, successful rent/return never destroys, and a shelf at
    /// its target sheds only dead-reference holes before taking a returned instance.
    /// <para>
    /// The bank is deliberately pure CLR -- the Unity wiring (Instantiate/Destroy)
    /// is supplied through the delegates.
    /// </para>
    /// </summary>
    internal sealed class BloodFXInstanceBank<TKey, TItem>
        where TKey : class
        where TItem : class
    {
        /// <summary>
        /// Invoked on a shelf miss and during Fill; a null result stops Fill's top-up early and is
        /// handed straight back to Rent's caller.
        /// </summary>
        private readonly Func<TKey, TItem> _create;
        /// <summary>
        /// Consulted before every reuse and during pruning, so a reference destroyed on the engine
        /// side is dropped rather than lent out again.
        /// </summary>
        private readonly Predicate<TItem> _isAlive;
        private readonly Action<TItem> _discard;

        private readonly Dictionary<TKey, Shelf> _shelves = new Dictionary<TKey, Shelf>();
        /// <summary>
        /// Running sum of every shelf's Free.Count; each Add, Pop and prune must adjust it, or
        /// BankedTotal drifts from the real lists.
        /// </summary>
        private int _bankedTotal;

        /// <param name="create">Instantiates a fresh pooled instance for a key; required.</param>
        /// <param name="isAlive">True when a held reference still denotes a live
        /// instance -- false for a destroyed one.</param>
        /// <param name="discard">Destroys a live instance the bank will never lend.</param>
        internal BloodFXInstanceBank(Func<TKey, TItem> create, Predicate<TItem> isAlive, Action<TItem> discard)
        {
            _create = create ?? throw new ArgumentNullException(nameof(create));
            _isAlive = isAlive ?? throw new ArgumentNullException(nameof(isAlive));
            _discard = discard ?? throw new ArgumentNullException(nameof(discard));
        }

        /// <summary>Instances free across every shelf.</summary>
        internal int BankedTotal => _bankedTotal;

        /// <summary>Free instances on one shelf.</summary>
        internal int Banked(TKey key)
        {
            return _shelves.TryGetValue(key, out Shelf shelf) ? shelf.Free.Count : 0;
        }

        /// <summary>Standby target for a key (0 when the key is unknown).</summary>
        internal int Target(TKey key)
        {
            return _shelves.TryGetValue(key, out Shelf shelf) ? shelf.Target : 0;
        }

        /// <summary>
        /// Sets the standby target for a key. Raising the target only raises the ceiling --
        /// nothing is pre-allocated. A decrease discards the surplus immediately.
        /// </summary>
        internal void SetTarget(TKey key, int target)
        {
            Shelf shelf = ShelfFor(key);
            // Negative targets clamp to 0, which empties the shelf through the loop below.
            shelf.Target = Math.Max(0, target);
            // Only surplus over the new target is popped; a target at or above the current count
            // discards nothing.
            while (shelf.Free.Count > shelf.Target)
            {
                // Pop already decremented the total, and Discard skips destroyed holes so _discard
                // only ever sees live instances.
                Discard(Pop(shelf));
            }
        }

        /// <summary>
        /// Tops a key up to <paramref name="target"/>, instantiating only the
        /// shortfall. Returns how many were newly instantiated. The target becomes the new
        /// release ceiling, so a deliberate drop is never undone by a later return.
        /// </summary>
        internal int Fill(TKey key, int target)
        {
            SetTarget(key, target);
            // SetTarget has just created the shelf if it was missing, so the indexer cannot throw
            // here.
            Shelf shelf = _shelves[key];
            // Pruning first keeps destroyed holes from counting toward the target; e.g. target 4
            // with 3 held, 1 of them dead, creates 2, not 1.
            PruneShelf(shelf);

            int created = 0;
            while (shelf.Free.Count < shelf.Target)
            {
                TItem fresh = _create(key);
                // A factory that yields null ends the top-up; the return value then reports fewer
                // than the shortfall.
                if (fresh == null)
                {
                    break;
                }

                shelf.Free.Add(fresh);
                _bankedTotal++;
                created++;
            }

            return created;
        }

        /// <summary>
        /// Lends an instance for the key: a live banked one when available (skipping
        /// destroyed holes), otherwise a fresh instantiate.
        /// </summary>
        internal TItem Rent(TKey key)
        {
            if (_shelves.TryGetValue(key, out Shelf shelf))
            {
                // Pops from the end until a live instance is found; destroyed ones popped on the
                // way are simply dropped, with the total already decremented.
                while (shelf.Free.Count > 0)
                {
                    TItem held = Pop(shelf);
                    if (_isAlive(held))
                    {
                        return held;
                    }
                }
            }

            // Reached when the key has no shelf or every held reference was dead; the fresh
            // instance is not tracked until Return.
            return _create(key);
        }

        /// <summary>
        /// Takes an instance back from its last borrower. Null or destroyed references are
        /// ignored. A live instance for an unknown key, or for a shelf with no room after
        /// dropping destroyed holes, is discarded.
        /// </summary>
        /// <returns>True when the instance is back in a free-list.</returns>
        internal bool Return(TKey key, TItem item)
        {
            if (item == null || !_isAlive(item))
            {
                return false; // null or destroyed -- nothing owned
            }

            // An unknown key is never given a shelf here, so returned instances only bank after
            // SetTarget or Fill has run for that key.
            if (!_shelves.TryGetValue(key, out Shelf shelf) || !HasRoom(shelf))
            {
                // The instance is live and will not be lent, so the bank destroys it rather than
                // leaking it.
                _discard(item);
                return false;
            }

            shelf.Free.Add(item);
            _bankedTotal++;
            return true;
        }

        /// <summary>True when the key has room for another instance. Compaction is only
        /// attempted when a full shelf needs room.</summary>
        internal bool HasRoomFor(TKey key)
        {
            return _shelves.TryGetValue(key, out Shelf shelf) && HasRoom(shelf);
        }

        /// <summary>Drops destroyed references in place, across every shelf. Returns the dropped count.</summary>
        internal int Prune()
        {
            int dropped = 0;
            foreach (Shelf shelf in _shelves.Values)
            {
                dropped += PruneShelf(shelf);
            }

            return dropped;
        }

        private bool HasRoom(Shelf shelf)
        {
            if (shelf.Free.Count < shelf.Target)
            {
                return true;
            }

            // Only a full shelf pays for a prune scan; room exists only if pruning dropped
            // something and the count is now under target.
            return PruneShelf(shelf) > 0 && shelf.Free.Count < shelf.Target;
        }

        private int PruneShelf(Shelf shelf)
        {
            List<TItem> free = shelf.Free;
            int dropped = 0;
            // Walks backward so RemoveAt does not shift entries not yet visited.
            for (int index = free.Count - 1; index >= 0; index--)
            {
                if (!_isAlive(free[index]))
                {
                    free.RemoveAt(index);
                    dropped++;
                }
            }

            _bankedTotal -= dropped;
            return dropped;
        }

        private TItem Pop(Shelf shelf)
        {
            List<TItem> free = shelf.Free;
            // Callers check Free.Count > 0 first; an empty shelf would index -1 and throw.
            int last = free.Count - 1;
            TItem item = free[last];
            free.RemoveAt(last);
            _bankedTotal--;
            return item;
        }

        private void Discard(TItem item)
        {
            if (_isAlive(item))
            {
                _discard(item);
            }
        }

        private Shelf ShelfFor(TKey key)
        {
            if (!_shelves.TryGetValue(key, out Shelf shelf))
            {
                shelf = new Shelf();
                _shelves[key] = shelf;
            }

            return shelf;
        }

        private sealed class Shelf
        {
            internal int Target;
            internal readonly List<TItem> Free = new List<TItem>(4);
        }
    }
}
