/*
 * Converts between a gib-kind bit mask and the kind flags in the capability set, in both
 * directions.
 */
namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXKindCapabilities
    {
        /// <summary>
        /// Full has no capability flag, so its bit is ignored here.
        /// </summary>
        internal static BloodFXCapabilities ForKindMask(byte kindMask)
        {
            BloodFXCapabilities kinds = BloodFXCapabilities.None;
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Partial)) != 0) { kinds |= BloodFXCapabilities.KindPartial; }
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Split)) != 0) { kinds |= BloodFXCapabilities.KindSplit; }
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Tear)) != 0) { kinds |= BloodFXCapabilities.KindTear; }
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Spill)) != 0) { kinds |= BloodFXCapabilities.KindSpill; }
            return kinds;
        }

        internal static byte KindMaskOf(BloodFXCapabilities capabilities)
        {
            // Without both Gib and GibRules, no kind is offered.
            if ((capabilities & (BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules)) != (BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules))
            {
                return 0;
            }

            // Full is always included once both flags are present; for example, Gib, GibRules and
            // KindSplit give the Full and Split bits.
            int mask = BloodFXGibKinds.Bit(BloodFXGibKind.Full);
            if ((capabilities & BloodFXCapabilities.KindPartial) != 0) { mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Partial); }
            if ((capabilities & BloodFXCapabilities.KindSplit) != 0) { mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Split); }
            if ((capabilities & BloodFXCapabilities.KindTear) != 0) { mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Tear); }
            if ((capabilities & BloodFXCapabilities.KindSpill) != 0) { mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Spill); }
            // Passing this back through ForKindMask recovers only the kind flags, not Gib or
            // GibRules.
            return (byte)mask;
        }
    }
}
