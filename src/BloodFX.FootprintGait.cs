using System.Runtime.CompilerServices;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One wet boot's contact with the ground, in every frame a print might need, so the gait
    /// logic stays free of Unity types.
    /// </summary>
    internal readonly struct BloodFXFootHit
    {
        // Up component of the floor normal.
        internal readonly float NormalY;
        /// <summary>
        /// Set when the floor hit belongs to an actor; CheckSurface refuses such hits.
        /// </summary>
        internal readonly bool OnActor;

        // The contact in world space, and optionally in the ship's frame.
        internal readonly float WorldX;
        internal readonly float WorldY;
        internal readonly float WorldZ;

        internal readonly bool HasShipFrame;
        internal readonly float ShipX;
        internal readonly float ShipY;
        internal readonly float ShipZ;

        internal BloodFXFootHit(float normalY, bool onActor, float worldX, float worldY, float worldZ,
            bool hasShipFrame, float shipX, float shipY, float shipZ)
        {
            NormalY = normalY;
            OnActor = onActor;
            WorldX = worldX;
            WorldY = worldY;
            WorldZ = worldZ;
            HasShipFrame = hasShipFrame;
            ShipX = shipX;
            ShipY = shipY;
            ShipZ = shipZ;
        }
    }

    /// <summary>
    /// What the footprint gait needs to know about one owner on one frame. Carries no Unity
    /// object so the state classification stays testable offline.
    /// </summary>
    internal readonly struct BloodFXOwnerStepState
    {
        internal readonly bool Controlled;
        internal readonly bool Dead;
        internal readonly bool Grounded;
        internal readonly bool Jumping;
        internal readonly bool FallingFromJump;
        internal readonly bool FallingNoJump;
        internal readonly bool ClimbingLadder;
        internal readonly bool SpecialAnimation;
        internal readonly bool Underwater;

        internal BloodFXOwnerStepState(bool controlled, bool dead, bool grounded, bool jumping,
            bool fallingFromJump, bool fallingNoJump, bool climbingLadder, bool specialAnimation,
            bool underwater)
        {
            Controlled = controlled;
            Dead = dead;
            Grounded = grounded;
            Jumping = jumping;
            FallingFromJump = fallingFromJump;
            FallingNoJump = fallingNoJump;
            ClimbingLadder = climbingLadder;
            SpecialAnimation = specialAnimation;
            Underwater = underwater;
        }
    }

    /// <summary>Why a step did or did not print.</summary>
    internal enum BloodFXStepResult
    {
        /// <summary>
        /// Also the "pass" value that the CheckState and CheckSurface gates return.
        /// </summary>
        Printed,

        /// <summary>The name BloodFXFootprints tests a print by: the same value as Printed.</summary>
        Stamped = Printed,

        /// <summary>Nothing printed: the boot is clean and inside no wet pool.</summary>
        Clean,

        /// <summary>Minimum spacing since the last print (0.22 s).</summary>
        TooSoon,

        NotPlaying,
        Ladder,
        SpecialAnimation,
        Underwater,

        /// <summary>Not grounded, or jumping or falling.</summary>
        Airborne,

        /// <summary>
        /// The surface probe found no floor under the boot.
        /// </summary>
        Miss,
        /// <summary>
        /// The floor normal is below MinimumFloorNormalY.
        /// </summary>
        Steep,

        /// <summary>The floor hit belongs to an actor.</summary>
        Actor,
    }

    /// <summary>
    /// Which boot is next in the trail and whether a frame's state may print at all.
    /// </summary>
    /// <remarks>
    /// A step inside a wet pool raises the boot's contamination to <c>stepsFromPool</c>; each
    /// printed step then takes one step of contamination, fading as the trail runs out.
    /// </remarks>
    internal sealed class BloodFXFootprintGait
    {
        // Floors steeper than about 45 degrees take no print.
        internal const float MinimumFloorNormalY = 0.7f;

        /// <summary>
        /// Steps closer together than 0.22 s return TooSoon, so two footstep calls in quick
        /// succession yield one print.
        /// </summary>
        internal const double MinimumSpacingSeconds = 0.22;

        /// <summary>The boot that prints next; alternates after every print.</summary>
        internal BloodFXFoot NextFoot
        {
            get { return _nextFoot; }
        }

        private BloodFXFoot _nextFoot;

        /// <summary>
        /// Negative infinity makes the first step pass the spacing check.
        /// </summary>
        private double _lastPrintAt = double.NegativeInfinity;

        /// <summary>Whether a boot in <paramref name="state"/> at <paramref name="now"/> may print.</summary>
        internal BloodFXStepResult TryStep<TVisual>(in BloodFXOwnerStepState state,
            double now, BloodFXFootprintContamination contamination,
            BloodFXPoolRegistry<TVisual> pools, int stepsFromPool,
            IBloodFXFootSurface surface,
            out BloodFXFoot foot, out float intensity) where TVisual : class
        {
            // Out values are set first because every early return must still assign them.
            foot = _nextFoot;
            intensity = 0f;

            BloodFXStepResult result = CheckState(in state);
            if (result != BloodFXStepResult.Printed)
            {
                return result;
            }
            if (now - _lastPrintAt < MinimumSpacingSeconds)
            {
                return BloodFXStepResult.TooSoon;
            }

            // Pools are checked only when stepsFromPool is positive; a zero disables pickup
            // entirely.
            bool wet = stepsFromPool > 0 && pools.AnyWet(now);
            // Checked before the probe so that a clean boot outside any wet pool costs no surface
            // query.
            if (contamination.Steps <= 0 && !wet)
            {
                return BloodFXStepResult.Clean;
            }

            if (!surface.TryProbe(_nextFoot, out BloodFXFootHit hit))
            {
                return BloodFXStepResult.Miss;
            }
            result = CheckSurface(in hit);
            if (result != BloodFXStepResult.Printed)
            {
                return result;
            }

            // A contact counts as wet in either frame, so pools parented to the ship still work
            // while it moves.
            if (wet && (pools.IsInsideWetPool(BloodFXPoolParent.World, hit.WorldX, hit.WorldY, hit.WorldZ, now) ||
                        (hit.HasShipFrame &&
                         pools.IsInsideWetPool(BloodFXPoolParent.Ship, hit.ShipX, hit.ShipY, hit.ShipZ, now))))
            {
                contamination.Raise(stepsFromPool);
            }

            // Clean is returned here when the boot was wet-eligible but the contact missed every
            // pool and carried nothing.
            if (!contamination.TryTakeStep(out intensity))
            {
                return BloodFXStepResult.Clean;
            }
            // Feet alternate only on an actual print, so rejected steps never desynchronize left
            // and right.
            _nextFoot = _nextFoot == BloodFXFoot.Left ? BloodFXFoot.Right : BloodFXFoot.Left;
            _lastPrintAt = now;
            return BloodFXStepResult.Printed;
        }

        internal void Reset()
        {
            _nextFoot = BloodFXFoot.Left;
            _lastPrintAt = double.NegativeInfinity;
        }

        /// <summary>First gate: may an owner in <paramref name="state"/> print at all. Printed means pass.</summary>
        internal static BloodFXStepResult CheckState(in BloodFXOwnerStepState state)
        {
            if (!state.Controlled || state.Dead)
            {
                return BloodFXStepResult.NotPlaying;
            }
            if (state.ClimbingLadder)
            {
                return BloodFXStepResult.Ladder;
            }
            if (state.SpecialAnimation)
            {
                return BloodFXStepResult.SpecialAnimation;
            }
            if (state.Underwater)
            {
                return BloodFXStepResult.Underwater;
            }
            if (!state.Grounded || state.Jumping || state.FallingFromJump || state.FallingNoJump)
            {
                return BloodFXStepResult.Airborne;
            }
            return BloodFXStepResult.Printed;
        }

        /// <summary>Second gate: does this floor hit accept a print. Printed means pass.</summary>
        internal static BloodFXStepResult CheckSurface(in BloodFXFootHit hit)
        {
            // Negated on purpose so that a NaN normal is rejected as Steep.
            if (!(hit.NormalY >= MinimumFloorNormalY))
            {
                return BloodFXStepResult.Steep;
            }
            if (hit.OnActor)
            {
                return BloodFXStepResult.Actor;
            }
            return BloodFXStepResult.Printed;
        }
    }

    /// <summary>
    /// How many more prints a boot carries. The first print after a pool is full strength,
    /// the last one is <see cref="LastPrintIntensity"/>.
    /// </summary>
    internal sealed class BloodFXFootprintContamination
    {
        internal const float LastPrintIntensity = 0.2f;

        private int _steps;
        private int _trailLength;

        internal int Steps
        {
            get { return _steps; }
        }

        /// <summary>Raise the carried trail to <paramref name="steps"/>; never lowers it.</summary>
        internal void Raise(int steps)
        {
            // A shorter pool never cuts an existing trail; a longer one restarts the fade from
            // full strength.
            if (steps <= _steps)
            {
                return;
            }
            _steps = steps;
            _trailLength = steps;
        }

        internal bool TryTakeStep(out float intensity)
        {
            if (_steps <= 0)
            {
                intensity = 0f;
                return false;
            }
            // Intensity is linear from 1 down to 0.2; with a trail of 5 the prints are 1, 0.8,
            // 0.6, 0.4, 0.2. A trail of 1 prints once at full strength.
            intensity = _trailLength <= 1
                ? 1f
                : LastPrintIntensity + 0.8f * (_steps - 1) / (_trailLength - 1);
            _steps--;
            return true;
        }

        internal void Clear()
        {
            _steps = 0;
            _trailLength = 0;
        }
    }
}
