/*
 * Converts between a gib-kind bit mask and capability flags, and carries the hello message that
 * announces a protocol number, capability flags and a plugin version string on the wire. Write
 * emits the protocol byte, the capabilities byte and the bounded string after beginning the Hello
 * schema. TryRead reads those same fields in the same order.
 */
namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXKindCapabilities
    {
        /// <summary>
        /// Only the Partial, Split, Tear and Spill bits map to flags. A Full bit in the input is
        /// ignored.
        /// </summary>
        internal static BloodFXCapabilities ForKindMask(byte kindMask)
        {
            var capabilities = BloodFXCapabilities.None;
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Partial)) != 0) capabilities |= BloodFXCapabilities.KindPartial;
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Split)) != 0) capabilities |= BloodFXCapabilities.KindSplit;
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Tear)) != 0) capabilities |= BloodFXCapabilities.KindTear;
            if ((kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Spill)) != 0) capabilities |= BloodFXCapabilities.KindSpill;
            return capabilities;
        }

        /// <summary>
        /// Returns 0 unless both Gib and GibRules are set. Otherwise Full is always included. For
        /// example, a capability set of Gib, GibRules and KindSplit gives Full|Split.
        /// </summary>
        internal static byte KindMaskOf(BloodFXCapabilities capabilities)
        {
            if ((capabilities & (BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules))
                != (BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules)) return 0;
            var mask = BloodFXGibKinds.Bit(BloodFXGibKind.Full);
            if ((capabilities & BloodFXCapabilities.KindPartial) != 0) mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Partial);
            if ((capabilities & BloodFXCapabilities.KindSplit) != 0) mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Split);
            if ((capabilities & BloodFXCapabilities.KindTear) != 0) mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Tear);
            if ((capabilities & BloodFXCapabilities.KindSpill) != 0) mask |= BloodFXGibKinds.Bit(BloodFXGibKind.Spill);
            return mask;
        }
    }

    internal readonly struct BloodFXHello
    {
        internal const byte ProtocolV1 = 1;
        internal const int MaxVersionBytes = 32;

        internal readonly byte Protocol;
        internal readonly BloodFXCapabilities Capabilities;
        internal readonly string PluginVersion;

        internal BloodFXHello(byte protocol, BloodFXCapabilities capabilities, string pluginVersion)
        {
            Protocol = protocol;
            Capabilities = capabilities;
            // A null version is stored as an empty string, so Write never receives null.
            PluginVersion = pluginVersion ?? string.Empty;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.Begin(BloodFXWire.Hello.Schema);
            writer.WriteByte(Protocol);
            writer.WriteByte((byte)Capabilities);
            writer.WriteString(PluginVersion, MaxVersionBytes);
        }

        /// <summary>
        /// On failure hello stays default. The IsAtEnd check rejects any trailing bytes. The
        /// protocol value is not compared with ProtocolV1 here.
        /// </summary>
        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXHello hello)
        {
            hello = default;
            if (!reader.TryReadByte(out var protocol)
                || !reader.TryReadByte(out var capabilities)
                || !reader.TryReadString(MaxVersionBytes, out var version)
                || !reader.IsAtEnd) return false;
            hello = new BloodFXHello(protocol, (BloodFXCapabilities)capabilities, version);
            return true;
        }
    }
}
