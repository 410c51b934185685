using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Experience.BloodFX
{
    // Progressive dissolve for decals whose materials expose `_Dissolve`: each such
    // projector gets a cloned material whose dissolve runs from 0 to 1, after which the
    // decal goes back to the bank.
    internal static class BloodFXDecalFade
    {
        private static readonly int DissolveId = Shader.PropertyToID("_Dissolve");
        private static readonly int DissolveSoftnessId = Shader.PropertyToID("_DissolveSoftness");

        // At a softness of 0 the fade is a hard step.
        private const float MinDissolveSoftness = 0.25f;

        private static Driver _driver;
        private static readonly List<FadingDecal> Fading = new List<FadingDecal>(16);
        internal static int Count { get { return Fading.Count; } }

        // Main thread only. A zero fade time, a decal without dissolvable materials, or a
        // missing driver returns the decal to the bank immediately; cloned materials that
        // cannot be used are destroyed.
        internal static void Begin(GameObject decal)
        {
            if (decal == null) return;
            // A missing setting gives null, the comparison is false, and the fade proceeds with
            // the 1.2 s default.
            if (BloodFXBootstrap.DecalFadeSeconds?.Value <= 0f)
            {
                BloodFXDecalBank.Return(decal);
                return;
            }
            Material[] fadeMaterials = CloneDissolvableMaterials(decal);
            if (fadeMaterials == null)
            {
                BloodFXDecalBank.Return(decal);
                return;
            }
            if (!EnsureDriver())
            {
                for (int i = 0; i < fadeMaterials.Length; i++)
                {
                    if (fadeMaterials[i] != null) UnityEngine.Object.Destroy(fadeMaterials[i]);
                }
                BloodFXDecalBank.Return(decal);
                return;
            }
            Fading.Add(new FadingDecal(decal, fadeMaterials));
        }

        // Main thread only; driven from LateUpdate.
        internal static void Tick()
        {
            if (Fading.Count == 0) return;
            // The 0.01 s floor prevents division by zero if the setting is changed to zero
            // mid-fade.
            float seconds = Mathf.Max(0.01f, BloodFXBootstrap.DecalFadeSeconds?.Value ?? 1.2f);
            // Uses scaled time, so fades pause while the game is paused.
            float dt = Time.deltaTime;
            for (int i = Fading.Count - 1; i >= 0; i--)
            {
                FadingDecal entry = Fading[i];
                if (entry.Decal == null)
                {
                    // Destroyed elsewhere mid-fade: the clones are ours to free.
                    ReleaseMaterials(entry);
                    Fading.RemoveAt(i);
                    continue;
                }
                entry.Elapsed += dt;
                float value = Mathf.Clamp01(entry.Elapsed / seconds);
                for (int m = 0; m < entry.Materials.Length; m++)
                {
                    Material fadeMaterial = entry.Materials[m];
                    if (fadeMaterial != null)
                    {
                        fadeMaterial.SetFloat(DissolveId, value);
                    }
                }
                // The bank resets the projector to the prefab material before the clone is
                // destroyed.
                if (value >= 1f)
                {
                    BloodFXDecalBank.Return(entry.Decal);
                    ReleaseMaterials(entry);
                    Fading.RemoveAt(i);
                }
            }
        }

        // Main thread only. Returning each entry before releasing its clones lets the
        // bank restore the prefab's material first.
        internal static void ClearAll()
        {
            for (int i = 0; i < Fading.Count; i++)
            {
                FadingDecal entry = Fading[i];
                // A decal already destroyed is only freed of its clones.
                if (entry.Decal != null)
                {
                    BloodFXDecalBank.Return(entry.Decal);
                }
                ReleaseMaterials(entry);
            }
            Fading.Clear();
        }

        // null = nothing could be prepared (no projector or no dissolving material);
        // the caller must then return the decal, which keeps its own materials.
        private static Material[] CloneDissolvableMaterials(GameObject decal)
        {
            DecalProjector[] projectors = decal.GetComponentsInChildren<DecalProjector>(includeInactive: true);
            if (projectors == null || projectors.Length == 0) return null;

            List<Material> cloned = null;
            for (int i = 0; i < projectors.Length; i++)
            {
                DecalProjector projector = projectors[i];
                Material source = projector != null ? projector.material : null;
                // GetFloat on a missing property logs a shader error.
                if (source == null || !source.HasProperty(DissolveId)) continue;
                var instance = new Material(source);
                // The dissolve starts at 0 so the clone first looks like the source material.
                instance.SetFloat(DissolveId, 0f);
                // Softness is only raised to the minimum, never lowered, and only on the clone.
                if (instance.HasProperty(DissolveSoftnessId)
                    && instance.GetFloat(DissolveSoftnessId) < MinDissolveSoftness)
                {
                    instance.SetFloat(DissolveSoftnessId, MinDissolveSoftness);
                }
                // The projector now renders the clone.
                projector.material = instance;
                if (cloned == null) cloned = new List<Material>(projectors.Length);
                cloned.Add(instance);
            }
            return cloned == null ? null : cloned.ToArray();
        }

        // Frees every cloned material of the entry.
        private static void ReleaseMaterials(FadingDecal entry)
        {
            for (int m = 0; m < entry.Materials.Length; m++)
            {
                Material fadeMaterial = entry.Materials[m];
                if (fadeMaterial != null) UnityEngine.Object.Destroy(fadeMaterial);
            }
        }

        private static bool EnsureDriver()
        {
            if (_driver != null) return true;
            Transform root = BloodFXAssets.DecalRoot;
            if (root == null) return false;
            // The driver lives on the asset decal root, so fading stops if that object is
            // destroyed.
            _driver = root.gameObject.AddComponent<Driver>();
            return _driver != null;
        }

        private sealed class FadingDecal
        {
            internal readonly GameObject Decal;
            internal readonly Material[] Materials;
            internal float Elapsed;

            internal FadingDecal(GameObject decal, Material[] materials)
            {
                Decal = decal;
                Materials = materials;
                Elapsed = 0f;
            }
        }

        private sealed class Driver : MonoBehaviour
        {
            private void LateUpdate() { Tick(); }
        }
    }
}
