/*
 * Holds partial gib outcomes until the victim's ragdoll is ready, keyed by death id and slot.
 * Enqueue admits an outcome, and Drain, called each tick with a readiness check, moves entries out
 * as ready or expired. MarkHandled retires a death id handled elsewhere. Drain and MarkHandled
 * record each retired id in a fixed ring of the 64 most recent, so a late duplicate is refused.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

// Outcomes waiting for their corpse's ragdoll to be ready. A death id that was shown, expired or
// handled elsewhere is remembered, so a late duplicate is ignored.
internal sealed class BloodFXGibPartialQueue
{
    /// <summary>
    /// Counted from when an entry was enqueued or last replaced, in the caller's clock.
    /// </summary>
    internal const double MaxWaitSeconds = 10d;
    private const int SeenCapacity = 64;

    private readonly List<Pending> _pending = new List<Pending>(4);
    /// <summary>
    /// A ring: once 64 ids are stored, each new id overwrites the oldest, which is then forgotten
    /// and could be queued again.
    /// </summary>
    private readonly uint[] _seen = new uint[SeenCapacity];
    private int _seenCount;
    private int _seenNext;

    internal int Count => _pending.Count;

    // One waiting outcome per slot, the newer death winning; Split replays neither replace nor
    // get replaced.
    internal bool Enqueue(in BloodFXGibPartialMessage message, double now)
    {
        if (WasSeen(message.DeathId))
        {
            return false;
        }

        bool splitReplay = IsSplitReplay(message);
        for (int i = 0; i < _pending.Count; i++)
        {
            BloodFXGibPartialMessage waiting = _pending[i].Message;
            if (waiting.DeathId == message.DeathId)
            {
                return false;
            }

            if (waiting.Slot == message.Slot && !splitReplay && !IsSplitReplay(waiting))
            {
                // Example: slot 2 waits on death #7; #9 replaces it and restarts its wait, while a
                // later #5 is refused. Split replays skip this, so one slot can hold two entries.
                if (message.DeathId < waiting.DeathId)
                {
                    return false;
                }

                _pending[i] = new Pending(message, now);
                return true;
            }
        }

        _pending.Add(new Pending(message, now));
        return true;
    }

    // Moves every entry whose body is ready into ready, and every entry that waited too long into
    // expired; the rest keep waiting in order.
    internal void Drain(double now, Func<int, bool> bodyReady, List<BloodFXGibPartialMessage> ready,
        List<BloodFXGibPartialMessage> expired)
    {
        ready.Clear();
        expired.Clear();
        // Ready is checked before age, so an entry whose body turns ready on the tick it would
        // expire is still shown; survivors are compacted forward in order and the tail removed.
        int kept = 0;
        for (int i = 0; i < _pending.Count; i++)
        {
            Pending entry = _pending[i];
            if (bodyReady(entry.Message.Slot))
            {
                ready.Add(entry.Message);
                MarkSeen(entry.Message.DeathId);
            }
            else if (now - entry.Since >= MaxWaitSeconds)
            {
                expired.Add(entry.Message);
                MarkSeen(entry.Message.DeathId);
            }
            else
            {
                _pending[kept++] = entry;
            }
        }

        _pending.RemoveRange(kept, _pending.Count - kept);
    }

    internal void MarkHandled(uint deathId)
    {
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (_pending[i].Message.DeathId == deathId)
            {
                _pending.RemoveAt(i);
            }
        }

        // The check keeps a repeated MarkHandled from filling the ring with copies.
        if (!WasSeen(deathId))
        {
            MarkSeen(deathId);
        }
    }

    internal void Clear()
    {
        _pending.Clear();
        // Old ids stay in the array, but a zero count makes WasSeen ignore them.
        _seenCount = 0;
        _seenNext = 0;
    }

    private bool WasSeen(uint deathId)
    {
        for (int i = 0; i < _seenCount; i++)
        {
            if (_seen[i] == deathId)
            {
                return true;
            }
        }

        return false;
    }

    private void MarkSeen(uint deathId)
    {
        _seen[_seenNext] = deathId;
        _seenNext = (_seenNext + 1) % SeenCapacity;
        if (_seenCount < SeenCapacity)
        {
            _seenCount++;
        }
    }

    private static bool IsSplitReplay(in BloodFXGibPartialMessage message)
    {
        return message.Replay && message.Kind == BloodFXGibKind.Split;
    }

    private readonly struct Pending
    {
        internal readonly BloodFXGibPartialMessage Message;
        internal readonly double Since;

        internal Pending(in BloodFXGibPartialMessage message, double since)
        {
            Message = message;
            Since = since;
        }
    }
}
