/*
 * Lets other code observe gore hits by subscribing to one of three listener lists, each differing
 * only in how many hit details it receives. Raise reads all three lists without locking,
 * normalizes the direction and clamps the weight once, then calls every listener in turn. A
 * listener's exception is caught and handed to WarnOnce, which records faults under the same Gate
 * lock used by subscription changes. It forwards the report to WarningSink only if a sink is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// A public, read-only hook: every hit raises (origin, unit direction, weight clamped to [0, 1]).
/// A direction too short to normalize arrives as zero. A listener that throws stays subscribed and does not
/// stop the other listeners.
/// </summary>
public static class BloodFXGoreSignal
{
    // Copy-on-write listener arrays: raising reads the arrays without a lock, while subscription changes copy
    // them under Gate.
    static readonly object Gate = new object();
    /// <summary>
    /// Raise reads these without taking Gate. Each change replaces the whole array, so a reader
    /// sees either the old list or the new one, never a half-edited array.
    /// </summary>
    static volatile Action<Vector3, Vector3, float>[] _listeners = Array.Empty<Action<Vector3, Vector3, float>>();
    static volatile Action<Vector3, Vector3, float, bool>[] _flagListeners = Array.Empty<Action<Vector3, Vector3, float, bool>>();
    static volatile Action<Vector3, Vector3, float, bool, Color>[] _tintListeners = Array.Empty<Action<Vector3, Vector3, float, bool, Color>>();
    /// <summary>
    /// Created on the first reported fault and only read or changed while Gate is held. It holds
    /// listeners already reported so their later faults stay silent.
    /// </summary>
    static HashSet<Delegate> _warned;
    /// <summary>
    /// Compared against the squared length, so any direction shorter than 0.01 counts as no
    /// direction.
    /// </summary>
    const float ZeroDirectionSqr = 1e-4f;

    /// <summary>Receives the warning written when a listener throws.</summary>
    internal static Action<string> WarningSink;

    public static void Subscribe(Action<Vector3, Vector3, float> listener)
    {
        if (listener == null) return;
        lock (Gate)
        {
            var current = _listeners;
            // A delegate already in the list, as judged by delegate equality (same method and
            // target), is not added twice. A repeat call changes nothing.
            if (Array.IndexOf(current, listener) >= 0) return;
            // The array is copied before the new entry is published, so a Raise already looping
            // over the old array finishes with the old list.
            var updated = new Action<Vector3, Vector3, float>[current.Length + 1];
            Array.Copy(current, updated, current.Length);
            updated[current.Length] = listener;
            _listeners = updated;
        }
    }

    public static void Unsubscribe(Action<Vector3, Vector3, float> listener)
    {
        if (listener == null) return;
        lock (Gate)
        {
            var current = _listeners;
            // Removing from the middle, for example index 1 of a three-entry array: the first copy
            // keeps entry 0, and the second moves entry 2 into slot 1.
            int index = Array.IndexOf(current, listener);
            if (index < 0) return;
            var updated = new Action<Vector3, Vector3, float>[current.Length - 1];
            Array.Copy(current, 0, updated, 0, index);
            Array.Copy(current, index + 1, updated, index, current.Length - index - 1);
            _listeners = updated;
            // Forgets the listener's reported fault, so if it subscribes again and throws, it is
            // reported again.
            _warned?.Remove(listener);
        }
    }

    /// <summary>
    /// Like <see cref="Subscribe(Action{Vector3, Vector3, float})"/>, plus whether the hit body is a gib.
    /// </summary>
    public static void SubscribeWithGibFlag(Action<Vector3, Vector3, float, bool> listener)
    {
        if (listener == null) return;
        lock (Gate)
        {
            var current = _flagListeners;
            if (Array.IndexOf(current, listener) >= 0) return;
            var updated = new Action<Vector3, Vector3, float, bool>[current.Length + 1];
            Array.Copy(current, updated, current.Length);
            updated[current.Length] = listener;
            _flagListeners = updated;
        }
    }

    public static void UnsubscribeWithGibFlag(Action<Vector3, Vector3, float, bool> listener)
    {
        if (listener == null) return;
        lock (Gate)
        {
            var current = _flagListeners;
            int index = Array.IndexOf(current, listener);
            if (index < 0) return;
            var updated = new Action<Vector3, Vector3, float, bool>[current.Length - 1];
            Array.Copy(current, 0, updated, 0, index);
            Array.Copy(current, index + 1, updated, index, current.Length - index - 1);
            _flagListeners = updated;
            _warned?.Remove(listener);
        }
    }

    /// <summary>
    /// Like <see cref="SubscribeWithGibFlag(Action{Vector3, Vector3, float, bool})"/>, plus the blood tint of
    /// the hit.
    /// </summary>
    public static void SubscribeWithTint(Action<Vector3, Vector3, float, bool, Color> listener)
    {
        if (listener == null) return;
        lock (Gate)
        {
            var current = _tintListeners;
            if (Array.IndexOf(current, listener) >= 0) return;
            var updated = new Action<Vector3, Vector3, float, bool, Color>[current.Length + 1];
            Array.Copy(current, updated, current.Length);
            updated[current.Length] = listener;
            _tintListeners = updated;
        }
    }

    public static void UnsubscribeWithTint(Action<Vector3, Vector3, float, bool, Color> listener)
    {
        if (listener == null) return;
        lock (Gate)
        {
            var current = _tintListeners;
            int index = Array.IndexOf(current, listener);
            if (index < 0) return;
            var updated = new Action<Vector3, Vector3, float, bool, Color>[current.Length - 1];
            Array.Copy(current, 0, updated, 0, index);
            Array.Copy(current, index + 1, updated, index, current.Length - index - 1);
            _tintListeners = updated;
            _warned?.Remove(listener);
        }
    }

    internal static void Raise(Vector3 origin, Vector3 direction, float weight, bool isGib, Color tint)
    {
        // Each list is read once, so subscribing or unsubscribing during this call only affects
        // the next Raise.
        var listeners = _listeners;
        var flagListeners = _flagListeners;
        var tintListeners = _tintListeners;
        // With no listeners, the normalization below is skipped entirely.
        if (listeners.Length == 0 && flagListeners.Length == 0 && tintListeners.Length == 0) return;

        // For example, (3, 0, 4) becomes (0.6, 0, 0.8). A direction of (0.005, 0, 0.005) has a
        // squared length of 5e-5, which is at or under the limit, so it becomes zero.
        var unitDirection = direction.sqrMagnitude <= ZeroDirectionSqr ? Vector3.zero : direction.normalized;
        // A weight of 2.5 becomes 1 and -1 becomes 0. NaN fails the comparison with 0, so it also
        // becomes 0.
        float clampedWeight = weight > 0f ? Math.Min(weight, 1f) : 0f;

        // Plain listeners run first, then gib-flag listeners, then tint listeners; within each
        // list they run in subscription order.
        for (int i = 0; i < listeners.Length; ++i)
        {
            var listener = listeners[i];
            try { listener(origin, unitDirection, clampedWeight); }
            catch (Exception exception) { WarnOnce(listener, exception); }
        }
        for (int i = 0; i < flagListeners.Length; ++i)
        {
            var listener = flagListeners[i];
            try { listener(origin, unitDirection, clampedWeight, isGib); }
            catch (Exception exception) { WarnOnce(listener, exception); }
        }
        for (int i = 0; i < tintListeners.Length; ++i)
        {
            var listener = tintListeners[i];
            try { listener(origin, unitDirection, clampedWeight, isGib, tint); }
            catch (Exception exception) { WarnOnce(listener, exception); }
        }
    }

    // A subscribed listener is reported once; a listener no longer subscribed is reported each time it throws.
    static void WarnOnce(Delegate listener, Exception exception)
    {
        lock (Gate)
        {
            // Only a listener still present in one of the lists gets a record. HashSet.Add returns
            // false when the listener is already recorded, which ends the report.
            if (Array.IndexOf(_listeners, listener) >= 0 || Array.IndexOf(_flagListeners, listener) >= 0
                || Array.IndexOf(_tintListeners, listener) >= 0)
            {
                _warned ??= new HashSet<Delegate>();
                if (!_warned.Add(listener)) return;
            }
        }

        // Copied into a local so the null check and the call use the same sink even if the field
        // changes in between.
        var sink = WarningSink;
        if (sink == null) return;

        try
        {
            // A method with no declaring type falls back to a generic source name instead of
            // throwing.
            string source = listener.Method.DeclaringType?.Assembly.GetName().Name ?? "an unknown assembly";
            sink("[TelviVia.BloodFX] A BloodFXGoreSignal listener from " + source +
                " threw " + exception.GetType().Name + ": " + exception.Message + "; it stays subscribed and" +
                " its later faults are not logged.");
        }
        catch (Exception) { /* reporting must never touch the game */ }
    }
}
