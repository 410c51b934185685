using System;
using System.Globalization;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXGibKinds
    {
        // The largest numeric value BloodFXGibKind defines (Spill).
        internal const int MaxKindValue = (int)BloodFXGibKind.Spill;

        internal static bool IsDefined(int kind)
        {
            return kind >= (int)BloodFXGibKind.Full && kind <= MaxKindValue;
        }

        // The config spelling of a kind ("Off" .. "Spill"). A kind without a spelling prints as its integer.
        internal static string ConfigName(BloodFXGibKind kind)
        {
            int value = (int)kind;
            // The check uses the array's bounds, not IsDefined, so None (0) also prints as "Off".
            return value >= 0 && value <= MaxKindValue
                ? ConfigNames[value]
                : value.ToString(CultureInfo.InvariantCulture);
        }
        private static readonly string[] ConfigNames = new[] { "Off", "Full", "Partial", "Split", "Tear", "Spill" };

        // Inverse of ConfigName, case-insensitive and ignoring surrounding whitespace.
        internal static bool TryParseConfigName(string name, out BloodFXGibKind kind)
        {
            kind = BloodFXGibKind.None;
            if (name == null)
            {
                return false;
            }

            string trimmed = name.Trim();
            for (int index = 0; index < ConfigNames.Length; index++)
            {
                if (string.Equals(ConfigNames[index], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    // The array index doubles as the enum value, so ConfigNames must stay in the
                    // enum's order.
                    kind = (BloodFXGibKind)index;
                    return true;
                }
            }
            return false;
        }

        // The kind's bit in a peer's kind-support mask; a kind at or past 8 has no bit.
        internal static byte Bit(BloodFXGibKind kind)
        {
            int bit = (int)kind;
            // The kind mask is a byte, so only kinds 0 to 7 can be represented; any higher kind
            // maps to 0, which means no support.
            return bit < 8 ? (byte)(1 << bit) : (byte)0;
        }

        // What a replay of a kind does to the body: Full removes it, Partial, Split and Tear keep it, and any
        // other kind may do either.
        internal static BloodFXGibBodyRule BodyRule(BloodFXGibKind kind)
        {
            switch (kind)
            {
                case BloodFXGibKind.Full:
                    return BloodFXGibBodyRule.Removed;
                case BloodFXGibKind.Partial:
                case BloodFXGibKind.Split:
                case BloodFXGibKind.Tear:
                    return BloodFXGibBodyRule.Kept;
                default:
                    return BloodFXGibBodyRule.Either;
            }
        }
    }
}
