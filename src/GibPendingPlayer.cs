using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // A pending gib source plus the frame the tag was armed, so the KillPlayer
    // consumption rejects a stale arming from an earlier frame. The Token is a
    // monotonic arming identity used to clear a tag by value.
    internal readonly struct BloodFXGibPendingSource
    {
        internal readonly string SourceKey;
        internal readonly int Frame;
        internal readonly object Killer;
        internal readonly int Token;

        internal BloodFXGibPendingSource(string sourceKey, int frame, object killer, int token)
        {
            // A null source key is stored as an empty string.
            SourceKey = sourceKey ?? string.Empty;
            Frame = frame;
            Killer = killer;
            Token = token;
        }
    }

    // Per-slot tag handoff to the KillPlayer patches, keyed by player slot.
    internal static class BloodFXGibPending
    {
        /// <summary>
        /// A tag is accepted on its arming frame or the next frame only.
        /// </summary>
        internal const int MaxFrameAge = 1;

        // Monotonic arming identity (wraps inside int range; 0 reserved as null).
        private static int _lastToken;

        internal static bool HasPending => Tags.Count > 0;

        internal static bool HasPendingFor(int slot) => Tags.ContainsKey(slot);

        internal static int Set(int slot, string sourceKey, int frame, object killer)
        {
            var token = _lastToken + 1;
            // Skips 0 after wraparound because 0 means no token in ClearIf.
            if (token == 0) { token = 1; }
            _lastToken = token;
            // Re-arming a slot replaces its tag and token, so an older token no longer clears it.
            Tags[slot] = new BloodFXGibPendingSource(sourceKey, frame, killer, token);
            return token;
        }

        // Removes the slot's tag; a tag armed outside the frame window is reported as missing.
        internal static bool TryConsume(int slot, int frame, out BloodFXGibPendingSource pending)
        {
            if (!Tags.TryGetValue(slot, out var found))
            {
                pending = default;
                return false;
            }
            // The tag is removed even when it is stale, so an expired arming is never retried.
            Tags.Remove(slot);
            var frameDelta = frame - found.Frame;
            // A negative delta, from a frame earlier than arming, is rejected like an old one.
            if (frameDelta < 0 || frameDelta > MaxFrameAge)
            {
                pending = default;
                return false;
            }
            pending = found;
            return true;
        }

        /// <summary>
        /// Clears the armed tag only when its arming token matches <paramref name="token"/>;
        /// a slot that has since been re-armed with a newer token is left untouched.
        /// </summary>
        internal static void ClearIf(int token)
        {
            if (token == 0 || Tags.Count == 0) { return; }
            var matched = false;
            var key = 0;
            foreach (var entry in Tags)
            {
                if (entry.Value.Token != token) { continue; }
                key = entry.Key;
                // Tokens are unique per arming, so the first match is the only one.
                matched = true;
                break;
            }
            if (matched) { Tags.Remove(key); }
        }

        /// <summary>
        /// Clears every armed tag.
        /// </summary>
        internal static void Clear() => Tags.Clear();

        private static readonly Dictionary<int, BloodFXGibPendingSource> Tags = new Dictionary<int, BloodFXGibPendingSource>(4);
    }
}
