using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Creature blood — any other mod's enemy, robot, or automaton, through a single call.
    /// <see cref="IsAvailable"/> simply stays false when the feature cannot be shown rather than
    /// erroring.
    ///
    /// These entry points may run inside other mods' own Harmony patches. Every one of them
    /// therefore ends in a catch-all that logs a warning: nothing that goes wrong in here may
    /// escape back into the caller and take the other mod's method down with it.
    /// </summary>
    public static class BloodFXCreatureBlood
    {
        /// <summary>
        /// true when creature blood can actually be shown right now — the feature is turned on and
        /// its assets are loaded.
        /// </summary>
        public static bool IsAvailable =>
            (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.IsAvailable;

        /// <summary>
        /// Shows one burst of blood where a creature was hit.
        ///
        /// <paramref name="creatureKey"/> should be something that identifies the creature for as
        /// long as it is alive (its component's instance id is ideal).
        /// </summary>
        /// <param name="point">world position of the strike.</param>
        /// <param name="direction">direction of travel.</param>
        /// <param name="tint">blood colour.</param>
        /// <param name="contacts">rough count of strikes this burst represents; at least 1.</param>
        /// <param name="scale">size multiplier, 1 = default.</param>
        /// <returns>true when something was shown; false otherwise.</returns>
        public static bool PlayCreatureBleed(
            int creatureKey, Vector3 point, Vector3 direction, Color tint, int contacts, float scale)
        {
            try
            {
                // Clamps before handing off: contacts of 0 or -3 become 1, and a scale of 0 or below
                // becomes 0.01.
                return BloodFXDirector.OnCreatureBled(
                    creatureKey, point, direction, tint, Mathf.Max(1, contacts), Mathf.Max(0.01f, scale));
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature bleed key={creatureKey} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
                return false;
            }
        }

        /// <summary>
        /// Begins a continuous creature bleed stream that stays attached to <paramref name="sourceRoot"/>
        /// until <see cref="EndCreatureStream"/>. Uses the default tint.
        /// </summary>
        /// <param name="key">the same key for the whole wound.</param>
        /// <param name="sourceRoot">what the stream must stay on.</param>
        /// <param name="pose">position and direction on the creature's surface.</param>
        /// <param name="scale">size multiplier.</param>
        /// <param name="label">diagnostic label.</param>
        public static bool BeginCreatureStream(
            int key, Transform sourceRoot, BloodFXWoundPose pose, float scale, string label)
        {
            // Color.clear is what this overload passes for the default tint, so calling the other
            // overload with Color.clear gives the same result.
            return BeginCreatureStream(key, sourceRoot, pose, scale, label, Color.clear);
        }

        /// <summary>
        /// As <see cref="BeginCreatureStream(int, Transform, BloodFXWoundPose, float, string)"/>, but
        /// with an explicit colour.
        /// </summary>
        public static bool BeginCreatureStream(
            int key, Transform sourceRoot, BloodFXWoundPose pose, float scale, string label, Color tint)
        {
            try
            {
                return BloodFXCreatureStream.Begin(key, sourceRoot, pose, scale, label, tint);
            }
            catch (System.Exception exception)
            {
                // Only the exception type and message are logged. The exception stops here, and
                // the caller gets false, the same answer as a stream that was not shown.
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature stream begin key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}); not shown.");
                return false;
            }
        }

        /// <summary>Pulses the key's live stream with the given intensity.</summary>
        public static void PulseCreatureStream(int key, float intensity)
        {
            try
            {
                BloodFXCreatureStream.Pulse(key, intensity);
            }
            catch (System.Exception exception)
            {
                // Failures are logged and swallowed; a caller of a void entry point gets no sign
                // that the pulse did nothing.
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature stream pulse key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
            }
        }

        /// <summary>Ends the key's live stream.</summary>
        public static void EndCreatureStream(int key, string reason)
        {
            try
            {
                // Pass the same key given to Begin; the reason is passed through as given.
                BloodFXCreatureStream.End(key, reason);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature stream end key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
            }
        }

        /// <summary>
        /// Begins a continuous creature wound attached to <paramref name="anchor"/>.
        /// <paramref name="localPoint"/> is the wound in <paramref name="anchor"/>'s local space;
        /// <paramref name="localDirection"/> the wound's length. The caller drives
        /// <see cref="PulseCreatureWound"/>. false when not shown (errors are logged).
        /// </summary>
        public static bool BeginCreatureWound(
            int key, Transform anchor, Vector3 localPoint, Vector3 localDirection,
            Color tint, float scale, string label)
        {
            try
            {
                return BloodFXCreatureWound.Begin(
                    key, anchor, localPoint, localDirection, tint, scale, label);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature wound begin key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}); not shown.");
                // false here matches the not-shown result of Begin, so callers need one check for
                // both.
                return false;
            }
        }

        /// <summary>
        /// Pulses a live wound: <paramref name="intensity"/> is how hard the creature is bleeding
        /// right now and <paramref name="cutDirection"/> is the strike that cut it open.
        /// </summary>
        public static void PulseCreatureWound(
            int key, float intensity, Vector3 cutDirection)
        {
            try
            {
                // The caller keeps driving pulses with the key used at Begin; cutDirection is
                // passed through as given.
                BloodFXCreatureWound.Pulse(key, intensity, cutDirection);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature wound pulse key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
            }
        }

        /// <summary>
        /// Plays a slash on a creature at <paramref name="point"/> along
        /// <paramref name="direction"/>. false when not shown (errors are logged).
        /// </summary>
        public static bool PlayCreatureSlash(
            int key, Vector3 point, Vector3 direction, Color tint, float scale)
        {
            try
            {
                // A slash takes a world-space point and direction, unlike the anchor-local values
                // of BeginCreatureWound.
                return BloodFXCreatureWound.PlaySlash(key, point, direction, tint, scale);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature slash key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
                return false;
            }
        }

        /// <summary>
        /// Closes the key's live wound.
        /// </summary>
        public static void EndCreatureWound(int key, string reason)
        {
            try
            {
                BloodFXCreatureWound.End(key, reason);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature wound end key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
            }
        }

        /// <summary>
        /// Places one blood mark on a creature's body under <paramref name="anchor"/>.
        /// <paramref name="worldSurface"/>/<paramref name="worldDirection"/> is the strike on the
        /// body. null when not shown (errors are logged).
        /// </summary>
        public static GameObject PlaceCreatureBodyMark(
            int key, Transform anchor, Vector3 worldSurface, Vector3 worldDirection,
            Color tint, float scale, string label)
        {
            try
            {
                return BloodFXCreatureWound.PlaceBodyMark(
                    key, anchor, worldSurface, worldDirection, tint, scale, label);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature body mark key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
                // null on error is the same value that means not shown, so callers need only a
                // null check before using the mark.
                return null;
            }
        }

        /// <summary>
        /// Requests that the creature blood assets be prepared ahead of the first use. false on
        /// error (logged).
        /// </summary>
        public static bool PrewarmCreatureBlood()
        {
            try
            {
                // The "api" argument identifies this entry point to Request.
                return BloodFXCreaturePrewarm.Request("api");
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    "[TelviVia.BloodFX] creature blood prewarm request failed " +
                    $"({exception.GetType().Name}: {exception.Message}).");
                return false;
            }
        }

        /// <summary>true once the creature blood prewarm has completed.</summary>
        public static bool IsCreatureBloodPrewarmed()
        {
            try
            {
                // Any error reads as not yet prewarmed.
                return BloodFXCreaturePrewarm.IsComplete();
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    "[TelviVia.BloodFX] creature blood prewarm query failed " +
                    $"({exception.GetType().Name}: {exception.Message}).");
                return false;
            }
        }

        /// <summary>
        /// Shows a blood splatter where something hit a surface.
        /// </summary>
        public static bool PlayImpactSplatter(
            int key, Vector3 point, Vector3 surfaceNormal,
            Vector3 impactVelocity, float scale)
        {
            try
            {
                // Unlike PlayCreatureBleed, scale and the vectors are passed on unclamped.
                return BloodFXDirector.OnImpactSplatter(key, point, surfaceNormal, impactVelocity, scale);
            }
            catch (System.Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] impact splatter key={key} " +
                    $"failed ({exception.GetType().Name}: {exception.Message}).");
                return false;
            }
        }
    }
}
