/*
 * Encodes and decodes the hello message: a protocol byte, the capability flags as one byte, and a
 * plugin version string capped at MaxVersionBytes.
 */
namespace TelviVia.Experience.BloodFX
{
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
            // A null version becomes empty, so Write always has a string to send.
            PluginVersion = pluginVersion ?? string.Empty;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            // Write returns nothing, so any overflow stays recorded on the writer.
            writer.Begin(BloodFXWire.Hello.Schema);
            writer.WriteByte(Protocol);
            writer.WriteByte((byte)Capabilities);
            writer.WriteString(PluginVersion, MaxVersionBytes);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXHello hello)
        {
            hello = default(BloodFXHello);

            byte protocol;
            byte capabilities;
            string pluginVersion;
            // Fails on a missing field, a version over the cap, or trailing bytes.
            if (!reader.TryReadByte(out protocol) || !reader.TryReadByte(out capabilities)
                || !reader.TryReadString(MaxVersionBytes, out pluginVersion) || !reader.IsAtEnd)
            {
                return false;
            }

            // Capability bits are cast back without any filtering.
            hello = new BloodFXHello(protocol, (BloodFXCapabilities)capabilities, pluginVersion);
            return true;
        }
    }
}
