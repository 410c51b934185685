/*
 * Scales the smoothness of blood decal materials by the BloodShine setting, always from each
 * material's stored authored value so repeated changes never compound. Capture records values from
 * prefab projectors and applies them, TrackCopy gives a copied material its source's value, and
 * Apply rewrites every tracked material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXBloodShine
    {
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        /// <summary>
        /// Authored smoothness keyed by material reference; the first value seen wins, so an
        /// already scaled material is never re-read.
        /// </summary>
        private static readonly Dictionary<Material, float> Authored = new Dictionary<Material, float>();
        private static bool _scaled;

        internal static void Capture(params GameObject[][] categories)
        {
            for (int c = 0; c < categories.Length; c++)
            {
                GameObject[] prefabs = categories[c];
                for (int p = 0; p < prefabs.Length; p++)
                {
                    if (prefabs[p] == null)
                    {
                        continue;
                    }
                    var projectors = prefabs[p].GetComponentsInChildren<UnityEngine.Rendering.HighDefinition.DecalProjector>(true);
                    for (int i = 0; i < projectors.Length; i++)
                    {
                        Material m = projectors[i].material;
                        if (m != null && m.HasProperty(SmoothnessId) && !Authored.ContainsKey(m))
                        {
                            Authored[m] = m.GetFloat(SmoothnessId);
                        }
                    }
                }
            }
            Apply();
        }

        internal static void TrackCopy(Material source, Material copy)
        {
            if (source != null && copy != null && Authored.TryGetValue(source, out float authored))
            {
                Authored[copy] = authored;
            }
        }

        internal static void Apply()
        {
            float scale = BloodFXBootstrap.BloodShine?.Value ?? 1f;
            // Skips only while nothing is scaled; a later return to 1 still runs once, restoring
            // 0.8 × 0.5 = 0.4 back to 0.8.
            if (scale == 1f && !_scaled)
            {
                return;
            }
            foreach (KeyValuePair<Material, float> entry in Authored)
            {
                // Destroyed materials stay in the dictionary but are skipped.
                if (entry.Key != null)
                {
                    entry.Key.SetFloat(SmoothnessId, entry.Value * scale);
                }
            }
            _scaled = scale != 1f;
        }
    }
}
