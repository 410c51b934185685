using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.VFX;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Colourises authored effect colours while preserving every authored alpha. Materials are shared
    /// assets, so particle renderers go through property blocks, VFX graphs through exposed property
    /// overrides, and decal materials are swapped for a cached derived copy per tint.
    ///
    /// The colour rule itself lives in BloodFXTintRule.
    /// </summary>
    internal static class BloodFXTint
    {
        private const string MainColorProperty = "_MainColor";
        private const string SecondaryColorProperty = "_SecondaryColor";
        private const string SpecularColorProperty = "_SpecularColor";

        /// <summary>
        /// The exposed colour properties of the blood graphs, read once from the authoring source and
        /// overridden per effect.
        /// </summary>
        internal static readonly string[] GraphColorProperties =
        {
            "BloodColorMain",
            "BloodColorSecondary",
            "BloodSpecularColor",
        };

        private static readonly int[] GraphColorIds = new int[]
        {
            Shader.PropertyToID(GraphColorProperties[0]),
            Shader.PropertyToID(GraphColorProperties[1]),
            Shader.PropertyToID(GraphColorProperties[2]),
        };

        // Key: source material instance id in the upper bits, quantised colour below.
        private static readonly Dictionary<long, Material> Instances = new Dictionary<long, Material>(8);
        private static readonly int MainColorId = Shader.PropertyToID("_MainColor");
        private static readonly int SecondaryColorId = Shader.PropertyToID("_SecondaryColor");
        /// <summary>
        /// Filled with Key(material, tint), so each material and quantised tint pair is traced once
        /// while verbose.
        /// </summary>
        private static readonly HashSet<long> TracedParticleTints = new HashSet<long>();
        private static MaterialPropertyBlock _particleBlock;

        /// <summary>
        /// True when the tint carries an instruction. Alpha 0 is the sender's neutral meaning: no renderer
        /// is touched and an authored effect is left as it is.
        /// </summary>
        internal static bool IsTinted(Color tint)
        {
            return tint.a > 0f;
        }

        /// <summary>
        /// Applies a per instance colour override to a particle renderer. Property blocks never touch the
        /// shared material, so other users keep their authored colours and clearing the block restores them.
        /// Main and secondary colours are both recoloured with BloodFXTintRule.
        /// </summary>
        internal static bool ApplyParticleTint(ParticleSystemRenderer renderer, Color tint)
        {
            // Returns false without touching the renderer, so any block already set stays in
            // place.
            if (renderer == null || !IsTinted(tint))
            {
                return false;
            }

            Material material = renderer.sharedMaterial;
            if (material == null)
            {
                return false;
            }

            bool hasMain = material.HasProperty(MainColorId);
            bool hasSecondary = material.HasProperty(SecondaryColorId);
            // A material with neither colour property cannot be tinted this way.
            if (!hasMain && !hasSecondary)
            {
                return false;
            }

            if (_particleBlock == null)
            {
                _particleBlock = new MaterialPropertyBlock();
            }

            // One block is shared by every call, so it is cleared first to keep a previous
            // renderer's colours from carrying over.
            _particleBlock.Clear();
            Color tintedMain = default;
            Color tintedSecondary = default;
            if (hasMain)
            {
                // The authored colour is read from the shared material, never from the block, so
                // repeated applies never compound a tint.
                tintedMain = TintParticleColor(material.GetColor(MainColorId), tint);
                _particleBlock.SetColor(MainColorId, tintedMain);
            }

            if (hasSecondary)
            {
                tintedSecondary = TintParticleColor(material.GetColor(SecondaryColorId), tint);
                _particleBlock.SetColor(SecondaryColorId, tintedSecondary);
            }

            renderer.SetPropertyBlock(_particleBlock);
            if (BloodFXBootstrap.Verbose && TracedParticleTints.Add(Key(material, tint)))
            {
                BloodFXBootstrap.Trace(
                    $"particle tint source='{material.name}' " +
                    $"tint=({tint.r:0.##},{tint.g:0.##},{tint.b:0.##}) " +
                    $"main={FormatParticleColor(hasMain, tintedMain)} " +
                    $"secondary={FormatParticleColor(hasSecondary, tintedSecondary)} " +
                    $"renderer='{renderer.gameObject.name}'.");
            }

            return true;
        }

        /// <summary>
        /// Restores the shared authored colours on a renderer.
        /// </summary>
        internal static void ClearParticleTint(ParticleSystemRenderer renderer)
        {
            if (renderer != null)
            {
                renderer.SetPropertyBlock(null);
            }
        }

        private static Color TintParticleColor(Color authored, Color tint)
        {
            BloodFXTintRule.TintAuthoredColor(authored.r, authored.g, authored.b, tint.r, tint.g, tint.b,
                out float r, out float g, out float b);
            return new Color(r, g, b, authored.a);
        }

        private static string FormatParticleColor(bool present, Color color)
        {
            return present ? $"({color.r:0.###},{color.g:0.###},{color.b:0.###})" : "none";
        }

        /// <summary>
        /// Snapshots a graph's three colour exposed properties. Returns false when any is absent (a
        /// non-blood graph), in which case the caller leaves the component untouched.
        /// </summary>
        internal static bool ReadGraphColors(VisualEffect effect, Vector4[] authored)
        {
            // authored needs at least three entries, and effect must not be null. On a false
            // return, earlier entries may already be overwritten.
            for (int index = 0; index < GraphColorIds.Length; index++)
            {
                if (!effect.HasVector4(GraphColorIds[index]))
                {
                    return false;
                }

                authored[index] = effect.GetVector4(GraphColorIds[index]);
            }

            return true;
        }

        /// <summary>
        /// Colourises the graph colours from the snapshotted authored ones, keeping each authored w.
        /// </summary>
        internal static void ApplyGraphTint(VisualEffect effect, Vector4[] authored, Color tint)
        {
            if (effect == null || !IsTinted(tint))
            {
                return;
            }

            for (int index = 0; index < GraphColorIds.Length; index++)
            {
                // authored must be the snapshot taken by ReadGraphColors. A read-back tinted value
                // would add the tint's hue a second time.
                Vector4 color = authored[index];
                BloodFXTintRule.TintAuthoredColor(color.x, color.y, color.z, tint.r, tint.g, tint.b,
                    out float r, out float g, out float b);
                effect.SetVector4(GraphColorIds[index], new Vector4(r, g, b, color.w));
            }
        }

        /// <summary>
        /// Restores the authored graph colours, so pooled state never carries one tint into the next use.
        /// </summary>
        internal static void ClearGraphTint(VisualEffect effect)
        {
            if (effect == null)
            {
                return;
            }

            for (int index = 0; index < GraphColorIds.Length; index++)
            {
                // Drops the override so the asset's own value applies again.
                effect.ResetOverride(GraphColorIds[index]);
            }
        }

        /// <summary>
        /// Blood decals carry per material authored colours rather than effect exposed properties, so the
        /// tint selects a cached derived material, created hidden and never saved.
        /// </summary>
        internal static void ApplyDecalTint(GameObject instance, Color tint)
        {
            if (instance == null || !IsTinted(tint))
            {
                return;
            }

            // The projector on the root wins; otherwise the first one among the children is used,
            // inactive ones included.
            DecalProjector projector = instance.GetComponent<DecalProjector>();
            if (projector == null)
            {
                projector = instance.GetComponentInChildren<DecalProjector>(true);
            }

            if (projector == null)
            {
                return;
            }

            // A projector without a material gets null back here and is left alone.
            Material tinted = Resolve(projector.material, tint);
            if (tinted != null)
            {
                projector.material = tinted;
            }
        }

        private static Material Resolve(Material source, Color tint)
        {
            if (source == null || !IsTinted(tint))
            {
                return source;
            }

            long key = Key(source, tint);
            // A cached copy destroyed elsewhere compares equal to null and is rebuilt under the
            // same key.
            if (Instances.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }

            // The copy starts with every value of the source, so SetHue below reads each authored
            // alpha from it.
            Material instance = new Material(source)
            {
                name = source.name + "_ZENRIRIXTint",
                hideFlags = HideFlags.HideAndDontSave,
            };

            // Each authored channel keeps its alpha; only its colour is replaced.
            //   MainColor       tint
            //   SecondaryColor  tint * factor
            //   SpecularColor   lerp(tint, white, mix)
            SetHue(instance, MainColorProperty, tint);
            SetHue(instance, SecondaryColorProperty, new Color(
                BloodFXTintRule.DecalSecondaryChannel(tint.r),
                BloodFXTintRule.DecalSecondaryChannel(tint.g),
                BloodFXTintRule.DecalSecondaryChannel(tint.b)));
            SetHue(instance, SpecularColorProperty, new Color(
                BloodFXTintRule.DecalSpecularChannel(tint.r),
                BloodFXTintRule.DecalSpecularChannel(tint.g),
                BloodFXTintRule.DecalSpecularChannel(tint.b)));

            Instances[key] = instance;
            BloodFXBloodShine.TrackCopy(source, instance);
            BloodFXBootstrap.Trace($"tint material created source='{source.name}' " +
                $"tint=({tint.r:0.##},{tint.g:0.##},{tint.b:0.##}) cached={Instances.Count}.");
            return instance;
        }

        private static void SetHue(Material material, string property, Color hue)
        {
            // A property the shader lacks is skipped rather than added.
            if (!material.HasProperty(property))
            {
                return;
            }

            float alpha = material.GetColor(property).a;
            material.SetColor(property, new Color(hue.r, hue.g, hue.b, alpha));
        }

        private static long Key(Material source, Color tint)
        {
            // The source instance id lives in the upper bits so two source materials with the same tint
            // can never alias one cache entry.
            int quantised = (Quantise(tint.r) << 16) | (Quantise(tint.g) << 8) | Quantise(tint.b);
            // The uint cast stops a negative instance id from sign-extending over the colour bits.
            return ((long)(uint)source.GetInstanceID() << 32) | (uint)quantised;
        }

        private static int Quantise(float channel)
        {
            // Clamped so out-of-range channels still fit in one byte.
            return Mathf.Clamp(Mathf.RoundToInt(channel * 255f), 0, 255);
        }
    }
}
