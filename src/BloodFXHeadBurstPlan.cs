/*
 * Tuning constants and pure helpers for a head burst. They choose the burst heading, pick a
 * landing probe point, decide whether a death pool is held back, and check whether a waited death
 * is still the current one. The two wait times are the timeouts that
 * BloodFXHeadBurstPoolLedger.Expire applies.
 */
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXHeadBurstPlan
    {
        internal const float SizeScale = 2f;
        internal const float StartSpeedMultiplier = 2f;
        internal const float EmissionMultiplier = 2f;
        internal const float ConeHalfAngleDegrees = 30f;
        internal const float ConeRadiusMetres = 0.06f;
        internal const float MinHeadingSpeed = 0.1f;
        internal const float MistLeadMetres = 0.35f;
        internal const float LandingDistanceMetres = 1.5f;
        /// <summary>
        /// Used by Expire when no message has been queued for the waiting entry.
        /// </summary>
        internal const double MessageWaitSeconds = 1d;
        /// <summary>
        /// Used by Expire after NoteQueued has marked the entry as queued.
        /// </summary>
        internal const double PoolWaitSeconds = 10d;

        /// <summary>
        /// Compares squared lengths so no square root is needed. A speed of 0.1 becomes a threshold
        /// of 0.01.
        /// </summary>
        internal static bool HeadsAlongVelocity(Vector3 deathVelocity)
        {
            return deathVelocity.sqrMagnitude >= MinHeadingSpeed * MinHeadingSpeed;
        }

        /// <summary>
        /// Slower deaths fall back to the outward neck direction. If that vector is also near zero,
        /// Unity's normalized returns the zero vector.
        /// </summary>
        internal static Vector3 Heading(Vector3 deathVelocity, Vector3 neckOutward)
        {
            return HeadsAlongVelocity(deathVelocity) ? deathVelocity.normalized : neckOutward.normalized;
        }

        /// <summary>
        /// Drops the vertical part of the heading. A heading of (0.6, 0.8, 0) gives neck + (1.5, 0,
        /// 0). A heading whose horizontal length is under 0.01, such as straight down, returns the
        /// neck position itself.
        /// </summary>
        internal static Vector3 LandingProbe(Vector3 neck, Vector3 heading)
        {
            var surface = new Vector3(heading.x, 0f, heading.z);
            return surface.sqrMagnitude < 0.0001f ? neck : neck + surface.normalized * LandingDistanceMetres;
        }

        internal static bool HoldsPool(bool crushingCause, bool headGoneRagdoll, bool receivesHeadCrushes)
        {
            return crushingCause && headGoneRagdoll && receivesHeadCrushes;
        }

        internal static bool IsCurrentDeath(bool playerDead, int currentCorpse, int waitedCorpse)
        {
            return playerDead && currentCorpse == waitedCorpse;
        }
    }
}
