namespace TelviVia.Experience.BloodFX;

/// <summary>The 11 blood bones a player can bleed from</summary>
internal static class BloodFXWoundBones
{
    // Indices into Names. Torso
    // first, then the four arm bones, then the leg bones.
    internal const int Chest = 0;
    internal const int UpperAbdomen = 1;
    internal const int LowerAbdomen = 2;
    internal const int UpperArmLeft = 3;
    internal const int LowerArmLeft = 4;
    internal const int UpperArmRight = 5;
    internal const int LowerArmRight = 6;
    internal const int ThighLeft = 7;
    internal const int ShinLeft = 8;
    internal const int ThighRight = 9;
    internal const int ShinRight = 10;

    /// <summary>Count of the blood bones. 11. Not a slot</summary>
    internal const int WoundBoneCount = 11;

    // The non-blood bones. They round out the 16 a host rig has.
    internal const int Neck = 11;
    internal const int HandLeft = 12;
    internal const int HandRight = 13;
    internal const int FootLeft = 14;
    internal const int FootRight = 15;

    /// <summary>How many canonical slots a host rig has</summary>
    internal const int RigSlotCount = 16;

    /// <summary>
    /// Order must match the slot constants: index i is the bone named here. Only the first 11
    /// entries are blood bones; the last five are non-blood slots 11 to 15.
    /// </summary>
    private static readonly string[] Names =
    {
        // The host spine chain. spine.003 then .002 then .001.
        "spine.003", "spine.002", "spine.001",
        "arm.L_upper", "arm.L_lower", "arm.R_upper", "arm.R_lower",
        "thigh.L", "shin.L", "thigh.R", "shin.R",
        // Non-blood bones. Padding so a rig map is total over 16 slots.
        "spine.004", "hand.L", "hand.R", "foot.L", "foot.R",
    };

    /// <summary>
    /// Covers all 16 slots, so SideOf accepts any rig slot, including the hands and feet.
    /// </summary>
    private static readonly BloodFXBodySide[] Sides =
    {
        BloodFXBodySide.Center, BloodFXBodySide.Center, BloodFXBodySide.Center,
        BloodFXBodySide.Left, BloodFXBodySide.Left,
        BloodFXBodySide.Right, BloodFXBodySide.Right,
        BloodFXBodySide.Left, BloodFXBodySide.Left,
        BloodFXBodySide.Right, BloodFXBodySide.Right,
        BloodFXBodySide.Center, BloodFXBodySide.Left, BloodFXBodySide.Right,
        BloodFXBodySide.Left, BloodFXBodySide.Right,
    };

    /// <summary>
    /// The neighbour a blood bone is "next to". The torso chain
    /// runs from the neck down to lower abdomen. Each upper arm ends at
    /// its lower half, each lower arm at the hand. Each thigh
    /// ends at its shin, each shin at the foot.
    /// </summary>
    private static readonly int[] SegmentEnds =
    {
        BloodFXWoundBones.Neck,                                                   // Chest
        BloodFXWoundBones.Chest,                                                    // UpperAbdomen
        BloodFXWoundBones.UpperAbdomen,                                      // LowerAbdomen
        BloodFXWoundBones.LowerArmLeft, BloodFXWoundBones.HandLeft,         // UpperArmLeft, LowerArmLeft
        BloodFXWoundBones.LowerArmRight, BloodFXWoundBones.HandRight,     // UpperArmRight, LowerArmRight
        BloodFXWoundBones.ShinLeft, BloodFXWoundBones.FootLeft,             // ThighLeft, ShinLeft
        BloodFXWoundBones.ShinRight, BloodFXWoundBones.FootRight,         // ThighRight, ShinRight
    };

    /// <summary>
    /// Only 11 entries, one per blood bone. RegionOf, SegmentSpan and direct indexing throw
    /// IndexOutOfRangeException for slots 11 to 15.
    /// </summary>
    private static readonly BloodFXWoundRegion[] Regions =
    {
        BloodFXWoundRegion.Torso, BloodFXWoundRegion.Torso, BloodFXWoundRegion.Torso,
        BloodFXWoundRegion.Arm, BloodFXWoundRegion.Arm, BloodFXWoundRegion.Arm, BloodFXWoundRegion.Arm,
        BloodFXWoundRegion.Leg, BloodFXWoundRegion.Leg, BloodFXWoundRegion.Leg, BloodFXWoundRegion.Leg,
    };

    // Pick with weight: chest 3, upper abdomen 2, lower abdomen
    // 1.5, each arm bone 1, each thigh 1.25, each shin 1.
    private static readonly double[] Weights = { 3, 2, 1.5, 1, 1, 1, 1, 1.25, 1, 1.25, 1 };

    /// <summary>How far off the travel line still counts as one side</summary>
    internal const double SideThreshold = 0.35;

    /// <summary>
    /// How much a wound is favoured when it sits on the struck side
    /// </summary>
    private const double FacingSideBoost = 2;

    /// <summary>Name of a bone slot</summary>
    internal static string NameOf(int slot)
    {
        // An out-of-range slot throws rather than returning null.
        return Names[slot];
    }

    /// <summary>Bone slot by name. Negative means not a slot</summary>
    internal static int SlotOf(string boneName)
    {
        // Null or empty returns -1 without scanning the names.
        if (string.IsNullOrEmpty(boneName))
            return -1;

        // Ordinal, so the match is case-sensitive. The first matching name wins.
        for (var i = 0; i < Names.Length; i++)
            if (string.Equals(
                    Names[i],
                    boneName,
                    System.StringComparison.Ordinal))
                return i;

        return -1;
    }

    /// <summary>
    /// True when slot is one of the 11 a player can bleed from. False for
    /// a non-blood bone like the neck or a hand
    /// </summary>
    internal static bool IsWoundBone(int slot)
    {
        return slot >= 0 && slot < WoundBoneCount;
    }

    /// <summary>The side of the body a slot sits on</summary>
    internal static BloodFXBodySide SideOf(int slot)
    {
        return Sides[slot];
    }

    /// <summary>
    /// The limb a wound belongs to. Torso, arm or leg
    /// </summary>
    internal static BloodFXWoundRegion RegionOf(int wound)
    {
        return Regions[wound];
    }

    /// <summary>True for an arm bone</summary>
    internal static bool IsArm(int wound)
    {
        // IsWoundBone runs first, so Regions is never indexed with a non-blood slot and this
        // returns false instead of throwing.
        return IsWoundBone(wound) &&
               Regions[wound] == BloodFXWoundRegion.Arm;
    }

    /// <summary>
    /// The slot a wound is tapered next to.
    /// </summary>
    internal static int SegmentEndOf(int wound)
    {
        // SegmentEnds has 11 entries, so only blood bones are valid here. Each result is a slot,
        // which may be a non-blood bone such as Neck or a hand.
        return SegmentEnds[wound];
    }

    /// <summary>
    /// The span along a wound's segment, as fractions. The torso runs
    /// 10% to 60%, the limbs 20% to 80%
    /// </summary>
    internal static void SegmentSpan(int wound, out float from, out float to)
    {
        if (Regions[wound] == BloodFXWoundRegion.Torso)
        {
            from = 0.10f;
            to = 0.6f;
            return;
        }

        from = 0.2f;
        to = 0.8f;
    }

    /// <summary>
    /// SegmentSpan kept far enough from the segment's ends that a decal of decalWidth stays on the
    /// segment. A segment too short for that, or no segment (length 0), keeps the whole span, so
    /// repeated wounds still spread out.
    /// </summary>
    internal static void DrawSpan(int wound, float segmentLength, float decalWidth, out float low, out float high)
    {
        SegmentSpan(wound, out low, out high);
        if (segmentLength <= 0f)
            return;

        float half = decalWidth * 0.5f / segmentLength;
        float from = System.Math.Max(low, half);
        float to = System.Math.Min(high, 1f - half);
        if (from > to)
            return;

        low = from;
        high = to;
    }

    /// <summary>
    /// The struck side from the lateral part of the hit. Positive is
    /// right. Without a known direction the side is Center
    /// </summary>
    internal static BloodFXBodySide FacingSide(
        bool directionKnown,
        double lateral)
    {
        if (!directionKnown)
            return BloodFXBodySide.Center;

        // Strict compare: a lateral of exactly 0.35 stays Center.
        if (lateral > SideThreshold)
            return BloodFXBodySide.Right;

        if (lateral < -SideThreshold)
            return BloodFXBodySide.Left;

        return BloodFXBodySide.Center;
    }

    /// <summary>
    /// The chance weight of a wound, brought up when it sits on the side that
    /// was struck and zero on the other side. facing Center keeps the plain weight.
    /// </summary>
    internal static double WeightOf(int wound, BloodFXBodySide facing)
    {
        // Weights has 11 entries, so wound must be 0..10.
        var side = Sides[wound];
        if (facing == BloodFXBodySide.Center ||
            side == BloodFXBodySide.Center)
            return Weights[wound];

        // A bone on the side away from the hit gets zero chance. Select then skips it entirely.
        if (side != facing)
            return 0;

        return Weights[wound] * FacingSideBoost;
    }

    /// <summary>
    /// roll is a number in [0,1]. It picks a bone slot,
    /// 0..10, with probability proportional to each wound's weighting.
    /// Deterministic and side-effect free.
    /// </summary>
    internal static int Select(
        double roll,
        BloodFXBodySide facing)
    {
        // Centre facing gives a total of 15. Facing Right also gives 15: torso 6.5, right arm 2+2,
        // right thigh 2.5 and right shin 2. The torso is never zeroed, so the total is always
        // positive.
        double total = 0;
        for (var i = 0; i < WoundBoneCount; i++)
            total += WeightOf(i, facing);

        // Out-of-range rolls are clamped, not rejected.
        if (roll < 0)
            roll = 0;
        else if (roll > 1)
            roll = 1;

        // Example, Centre facing, roll 0.5: target 7.5. The running sums are 3, 5, 6.5, 7.5 and
        // 8.5, so slot 4 (LowerArmLeft) is the first whose sum exceeds 7.5.
        var target = roll * total;
        double acc = 0;
        var last = 0;
        for (var i = 0; i < WoundBoneCount; i++)
        {
            var weight = WeightOf(i, facing);
            // Zero-weight bones are never returned, even at a band boundary.
            if (weight <= 0)
                continue;

            last = i;
            acc += weight;
            if (target < acc)
                return i;
        }

        // Reached when roll is 1 (target equals total) or through rounding. It is the last bone
        // with a positive weight: ShinRight, or ShinLeft when facing Left.
        return last;
    }
}
