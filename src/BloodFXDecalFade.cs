using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // Dissolves a spent gib decal before it goes back to the bank: its
    // projector materials are cloned once and _Dissolve is eased from 0 (full)
    // to 1 (gone) over the configured seconds; then the decal is returned and
    // the clones destroyed.
    internal static class BloodFXDecalFade
    {
        private static readonly int DissolveId = UnityEngine.Shader.PropertyToID("_Dissolve");

        // A clone with too little dissolve softness gets a minimum one so the
        // dissolve edge shows; the source materials stay untouched.
        private static readonly int DissolveSoftnessId = UnityEngine.Shader.PropertyToID("_DissolveSoftness");
        private const float MinDissolveSoftness = 0.25f;

        private static Driver _driver;
        /// <summary>
        /// Filled by Begin and drained by Tick from the driver's LateUpdate.
        /// </summary>
        private static readonly List<FadingDecal> Fading = new List<FadingDecal>(16);

        private sealed class FadingDecal
        {
            internal readonly UnityEngine.GameObject Decal;
            internal readonly UnityEngine.Material[] Materials;

            // Seconds since the fade began, advanced by the frame's delta time.
            internal float Elapsed;

            internal FadingDecal(UnityEngine.GameObject decal, UnityEngine.Material[] materials)
            {
                Decal = decal;
                Materials = materials;
                Elapsed = 0f;
            }
        }

        private sealed class Driver : UnityEngine.MonoBehaviour
        {
            private void LateUpdate()
            {
                BloodFXDecalFade.Tick();
            }
        }

        internal static int Count
        {
            get { return Fading.Count; }
        }

        // Starts fading a decal; it goes back to the bank at once when fading
        // is off, it has nothing to dissolve, or there is no driver.
        internal static void Begin(UnityEngine.GameObject decal)
        {
            // The cost is recorded in finally, so it is counted even when BeginCore throws.
            long started = BloodFXGibFrameCost.Begin();
            try
            {
                BeginCore(decal);
            }
            finally
            {
                BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Fade, started);
            }
        }

        private static void BeginCore(UnityEngine.GameObject decal)
        {
            if (decal == null)
            {
                return;
            }

            // The fade lasts 1.2 seconds when the setting is absent. Zero or less skips the fade.
            if ((BloodFXBootstrap.DecalFadeSeconds?.Value ?? 1.2f) <= 0f)
            {
                BloodFXDecalBank.Return(decal);
                return;
            }

            // From here on, the projectors already hold the clones.
            UnityEngine.Material[] materials = CloneDissolvableMaterials(decal);
            if (materials == null)
            {
                BloodFXDecalBank.Return(decal);
                return;
            }

            if (!EnsureDriver())
            {
                // The clones were already assigned. Return puts the prefab materials back on a
                // banked decal, or destroys the decal.
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        UnityEngine.Object.Destroy(materials[i]);
                    }
                }
                BloodFXDecalBank.Return(decal);
                return;
            }

            Fading.Add(new FadingDecal(decal, materials));
        }

        // Advances every fading decal's dissolve; a finished one goes back to
        // the bank and its clones are destroyed. A destroyed decal just drops
        // its clones.
        internal static void Tick()
        {
            if (Fading.Count == 0)
            {
                return;
            }

            // Read every tick, so a changed setting also retimes fades in progress. The floor of
            // 0.01 keeps the division finite.
            float seconds = UnityEngine.Mathf.Max(0.01f, BloodFXBootstrap.DecalFadeSeconds?.Value ?? 1.2f);
            // This is scaled time, so a time scale of zero stalls every fade.
            float delta = UnityEngine.Time.deltaTime;
            for (int i = Fading.Count - 1; i >= 0; i--)
            {
                FadingDecal entry = Fading[i];
                if (entry.Decal == null)
                {
                    ReleaseMaterials(entry);
                    Fading.RemoveAt(i);
                    continue;
                }

                entry.Elapsed += delta;
                // Example: with 1.2 seconds, 0.6 elapsed gives _Dissolve 0.5.
                float progress = UnityEngine.Mathf.Clamp01(entry.Elapsed / seconds);
                for (int m = 0; m < entry.Materials.Length; m++)
                {
                    UnityEngine.Material material = entry.Materials[m];
                    if (material != null)
                    {
                        material.SetFloat(DissolveId, progress);
                    }
                }
                // The final frame sets 1 before the decal is returned.
                if (progress >= 1f)
                {
                    // Returned before the clones are destroyed, so the projectors get the prefab
                    // materials back first.
                    BloodFXDecalBank.Return(entry.Decal);
                    ReleaseMaterials(entry);
                    Fading.RemoveAt(i);
                }
            }
        }

        internal static void ClearAll()
        {
            // Decals are returned at once without dissolving.
            for (int i = 0; i < Fading.Count; i++)
            {
                FadingDecal entry = Fading[i];
                if (entry.Decal != null)
                {
                    BloodFXDecalBank.Return(entry.Decal);
                }
                ReleaseMaterials(entry);
            }
            Fading.Clear();
        }

        // Clones and assigns every projector material that has _Dissolve;
        // null when there is none.
        private static UnityEngine.Material[] CloneDissolvableMaterials(UnityEngine.GameObject decal)
        {
            UnityEngine.Rendering.HighDefinition.DecalProjector[] projectors = decal.GetComponentsInChildren<UnityEngine.Rendering.HighDefinition.DecalProjector>(true);
            if (projectors == null || projectors.Length == 0)
            {
                return null;
            }

            List<UnityEngine.Material> clones = null;
            for (int i = 0; i < projectors.Length; i++)
            {
                UnityEngine.Rendering.HighDefinition.DecalProjector projector = projectors[i];
                UnityEngine.Material source = projector != null ? projector.material : null;
                if (source == null || !source.HasProperty(DissolveId))
                {
                    continue;
                }

                UnityEngine.Material clone = new UnityEngine.Material(source);
                // The clone starts fully visible, whatever the source's value.
                clone.SetFloat(DissolveId, 0f);
                if (clone.HasProperty(DissolveSoftnessId) && clone.GetFloat(DissolveSoftnessId) < MinDissolveSoftness)
                {
                    clone.SetFloat(DissolveSoftnessId, MinDissolveSoftness);
                }

                // Assigned so the projector draws the clone and the shared source material is
                // never changed.
                projector.material = clone;
                if (clones == null)
                {
                    clones = new List<UnityEngine.Material>(projectors.Length);
                }
                clones.Add(clone);
            }

            if (clones == null)
            {
                return null;
            }

            return clones.ToArray();
        }

        private static void ReleaseMaterials(FadingDecal entry)
        {
            for (int m = 0; m < entry.Materials.Length; m++)
            {
                UnityEngine.Material material = entry.Materials[m];
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }

        // The driver lives on the decal root; false when there is no root yet.
        private static bool EnsureDriver()
        {
            if (_driver != null)
            {
                return true;
            }

            UnityEngine.Transform root = BloodFXAssets.DecalRoot;
            if (root == null)
            {
                return false;
            }

            // Tick runs only while the decal root is active. If the root is destroyed, the driver
            // reads as null and is added again on the next Begin.
            _driver = root.gameObject.AddComponent<Driver>();
            return _driver != null;
        }
    }
}
