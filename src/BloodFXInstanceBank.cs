/*
 * A keyed pool of reusable objects, where creating, liveness checks and discarding come from
 * delegates given at construction. Each key has a shelf with a target size and a stack of free
 * items. Items can die outside the bank, so dead ones are pruned lazily during Fill, during Return
 * when a shelf is full, and by Prune. A shelf exists only after SetTarget or Fill for its key, and
 * Return discards items for keys that have no shelf.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    internal sealed class BloodFXInstanceBank<TKey, TItem>
        where TKey : class
        where TItem : class
    {
        private readonly Func<TKey, TItem> _create;
        private readonly Predicate<TItem> _isAlive;
        private readonly Action<TItem> _discard;
        private readonly Dictionary<TKey, Shelf> _shelves = new Dictionary<TKey, Shelf>();
        /// <summary>
        /// Always equals the sum of free items across all shelves. Pop, PruneShelf, Fill and Return
        /// each adjust it as they change a list.
        /// </summary>
        private int _bankedTotal;

        internal BloodFXInstanceBank(Func<TKey, TItem> create, Predicate<TItem> isAlive, Action<TItem> discard)
        {
            _create = create ?? throw new ArgumentNullException(nameof(create));
            _isAlive = isAlive ?? throw new ArgumentNullException(nameof(isAlive));
            _discard = discard ?? throw new ArgumentNullException(nameof(discard));
        }

        internal int BankedTotal => _bankedTotal;

        internal int Banked(TKey key)
        {
            return _shelves.TryGetValue(key, out var shelf) ? shelf.Free.Count : 0;
        }

        internal int Target(TKey key)
        {
            return _shelves.TryGetValue(key, out var shelf) ? shelf.Target : 0;
        }

        /// <summary>
        /// A negative target becomes 0. Surplus items are popped newest-first and discarded only if
        /// they are still alive.
        /// </summary>
        internal void SetTarget(TKey key, int target)
        {
            var shelf = ShelfFor(key);
            shelf.Target = Math.Max(0, target);
            while (shelf.Free.Count > shelf.Target) Discard(Pop(shelf));
        }

        /// <summary>
        /// Example: a target of 4 with one live and one dead free item prunes down to one, then
        /// creates three. Creation stops early if the factory returns null. The return value counts
        /// only new items.
        /// </summary>
        internal int Fill(TKey key, int target)
        {
            SetTarget(key, target);
            var shelf = _shelves[key];
            PruneShelf(shelf);
            var created = 0;
            while (shelf.Free.Count < shelf.Target)
            {
                var item = _create(key);
                if (item == null) break;
                shelf.Free.Add(item);
                _bankedTotal++;
                created++;
            }
            return created;
        }

        /// <summary>
        /// Dead items popped here are dropped without calling discard. A freshly created item is
        /// not counted as banked, and the result is null if the factory returns null.
        /// </summary>
        internal TItem Rent(TKey key)
        {
            if (_shelves.TryGetValue(key, out var shelf))
            {
                while (shelf.Free.Count > 0)
                {
                    var item = Pop(shelf);
                    if (_isAlive(item)) return item;
                }
            }
            return _create(key);
        }

        /// <summary>
        /// A dead or null item returns false and is not discarded. A live item that does not fit is
        /// discarded.
        /// </summary>
        internal bool Return(TKey key, TItem item)
        {
            if (item == null || !_isAlive(item)) return false;
            if (!_shelves.TryGetValue(key, out var shelf) || !HasRoom(shelf))
            {
                _discard(item);
                return false;
            }
            shelf.Free.Add(item);
            _bankedTotal++;
            return true;
        }

        internal bool HasRoomFor(TKey key)
        {
            return _shelves.TryGetValue(key, out var shelf) && HasRoom(shelf);
        }

        internal int Prune()
        {
            var pruned = 0;
            foreach (var shelf in _shelves.Values) pruned += PruneShelf(shelf);
            return pruned;
        }

        private bool HasRoom(Shelf shelf)
        {
            if (shelf.Free.Count < shelf.Target) return true;
            // Prunes only when the shelf looks full, so a pruning pass happens only when it could
            // make room.
            return PruneShelf(shelf) > 0 && shelf.Free.Count < shelf.Target;
        }

        private int PruneShelf(Shelf shelf)
        {
            var free = shelf.Free;
            var pruned = 0;
            // Iterates backwards so that RemoveAt does not shift entries that are still to be
            // checked.
            for (var i = free.Count - 1; i >= 0; i--)
                if (!_isAlive(free[i]))
                {
                    free.RemoveAt(i);
                    pruned++;
                }
            _bankedTotal -= pruned;
            return pruned;
        }

        private TItem Pop(Shelf shelf)
        {
            var free = shelf.Free;
            var last = free.Count - 1;
            var item = free[last];
            free.RemoveAt(last);
            _bankedTotal--;
            return item;
        }

        private void Discard(TItem item)
        {
            // Items that are already dead are not passed to the discard delegate.
            if (_isAlive(item)) _discard(item);
        }

        private Shelf ShelfFor(TKey key)
        {
            if (!_shelves.TryGetValue(key, out var shelf))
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
