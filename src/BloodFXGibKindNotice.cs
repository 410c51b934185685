namespace TelviVia.Experience.BloodFX
{
    // Logs the first sighting of each defined kind once per session; Reset() starts a new session.
    internal static class BloodFXGibKindNotice
    {
        private static int _loggedKinds;

        internal static bool ShouldLog(BloodFXGibKind kind)
        {
            if (!BloodFXGibKinds.IsDefined((int)kind))
            {
                return false;
            }
            // A defined kind never gets bit 0 while every kind is below 8. The zero check keeps a
            // future larger kind from being treated as logged.
            int bit = BloodFXGibKinds.Bit(kind);
            if (bit == 0 || (_loggedKinds & bit) != 0)
            {
                return false;
            }
            _loggedKinds |= bit;
            return true;
        }

        internal static void Reset()
        {
            _loggedKinds = 0;
        }
    }
}
