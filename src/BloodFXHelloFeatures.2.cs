/*
 * Encodes and decodes the feature announcement as a single feature byte written after the schema
 * header.
 */
namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXHelloFeatures
    {
        internal const int PayloadBytes = 2;

        internal readonly BloodFXFeatures Features;

        internal BloodFXHelloFeatures(BloodFXFeatures features)
        {
            Features = features;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.Begin(BloodFXWire.HelloFeatures.Schema);
            writer.WriteByte((byte)Features);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXHelloFeatures announcement)
        {
            announcement = default(BloodFXHelloFeatures);

            byte features;
            // Any byte after the feature byte fails the read; unknown feature bits pass through
            // the cast unchanged.
            if (!reader.TryReadByte(out features) || !reader.IsAtEnd)
            {
                return false;
            }

            announcement = new BloodFXHelloFeatures((BloodFXFeatures)features);
            return true;
        }
    }
}
