namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The blood mist prefab's intake rule: at least one ParticleSystem and no script
    /// components.
    /// </summary>
    internal static class BloodFXMistPrefabContract
    {
        /// <summary>null when conforming, else the reason the prefab is rejected.</summary>
        internal static string FindViolation(int particleSystemCount, int scriptCount)
        {
            // Checked before scripts, so a prefab lacking particles reports that reason even if it
            // also carries scripts.
            if (particleSystemCount <= 0)
            {
                return "needs at least one ParticleSystem";
            }

            return scriptCount > 0
                ? $"carries {scriptCount} script component(s); a mist is particles only"
                : null;
        }
    }
}
