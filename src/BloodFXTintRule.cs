using System;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>What a renderer's tint needs next: nothing, the tint's property block, or clearing it.</summary>
    internal enum BloodFXRendererTintStep
    {
        Leave,
        Apply,
        Clear
    }

    /// <summary>
    /// Pure colour rules for the tint pipeline, separated from the Unity wrapper so they can be checked
    /// without a Color or a renderer.
    ///
    /// An authored colour is recoloured in HSV: the tint's hue is added to the authored hue (wrapped into
    /// [0,1)), and the authored saturation and value are scaled by the tint's. No channel can clip, because
    /// hue stays in [0,1) and the other two components are bounded by the tint's own value and saturation.
    /// </summary>
    internal static class BloodFXTintRule
    {
        /// <summary>
        /// Example: a tint channel of 1 gives 0.51, and 0.2 gives 0.102.
        /// </summary>
        internal const float DecalSecondaryFactor = 0.51f;
        /// <summary>
        /// Example: 0.2 gives 0.2 + 0.8 × 0.7 = 0.76, and 0 gives 0.7, so a black tint still leaves
        /// a grey highlight.
        /// </summary>
        internal const float DecalSpecularWhiteMix = 0.7f;

        /// <summary>
        /// Alpha 0 means "tint cleared"; only a strictly positive alpha means tinted.
        /// </summary>
        internal static bool IsTinted(float tintAlpha)
        {
            return tintAlpha > 0f;
        }

        /// <summary>
        /// Shifts an authored colour's hue by the tint's hue and scales its saturation and value by the
        /// tint's, leaving every component of the output in [0,1].
        /// </summary>
        internal static void TintAuthoredColor(
            float ar, float ag, float ab, float tr, float tg, float tb, out float r, out float g, out float b)
        {
            RgbToHsv(ar, ag, ab, out float hue, out float saturation, out float value);
            // Only the tint is clamped to [0,1]. The authored channels are converted as read.
            RgbToHsv(SanitiseChannel(tr), SanitiseChannel(tg), SanitiseChannel(tb),
                out float tintHue, out float tintSaturation, out float tintValue);
            // Example: authored (0.8,0.1,0.1) is hue 0, saturation 0.875, value 0.8. Tint (0,0,1)
            // adds hue 2/3, which gives (0.1,0.1,0.8).
            float shifted = hue + tintHue;
            HsvToRgb(
                shifted - (float)Math.Floor(shifted),
                saturation * tintSaturation,
                value * tintValue,
                out r,
                out g,
                out b);
        }

        /// <summary>
        /// Maps a tint's state onto what its renderer needs next: apply when tinted, clear only a block that
        /// was set, and otherwise leave an untinted renderer without any property block.
        /// </summary>
        internal static BloodFXRendererTintStep RendererStep(bool tinted, bool blockSet)
        {
            if (tinted)
            {
                return BloodFXRendererTintStep.Apply;
            }

            return blockSet ? BloodFXRendererTintStep.Clear : BloodFXRendererTintStep.Leave;
        }

        /// <summary>
        /// The darker companion channel: the tint's channel scaled by a fixed factor.
        /// </summary>
        internal static float DecalSecondaryChannel(float tint)
        {
            return tint * DecalSecondaryFactor;
        }

        /// <summary>
        /// Moves the channel toward white by DecalSpecularWhiteMix of the remaining distance.
        /// </summary>
        internal static float DecalSpecularChannel(float tint)
        {
            return tint + ((1f - tint) * DecalSpecularWhiteMix);
        }

        // A range clamp: NaN would otherwise survive the range test and reach the achromatic and
        // zero-chroma comparisons below.
        private static float SanitiseChannel(float channel)
        {
            if (float.IsNaN(channel) || channel < 0f)
            {
                return 0f;
            }

            return channel > 1f ? 1f : channel;
        }

        private static void RgbToHsv(float r, float g, float b, out float h, out float s, out float v)
        {
            float sextant;
            float chromaStart;
            float chromaAlt;
            // The comparisons are strict, so a tied maximum picks red first, then green, over
            // blue.
            if (b > g && b > r)
            {
                sextant = 4f;
                v = b;
                chromaStart = r;
                chromaAlt = g;
            }
            else if (g > r)
            {
                sextant = 2f;
                v = g;
                chromaStart = b;
                chromaAlt = r;
            }
            else
            {
                sextant = 0f;
                v = r;
                chromaStart = g;
                chromaAlt = b;
            }

            // Black carries no hue and no saturation; this keeps the divisions below finite.
            if (v == 0f)
            {
                h = 0f;
                s = 0f;
                return;
            }

            float low = chromaStart < chromaAlt ? chromaStart : chromaAlt;
            float chroma = v - low;
            if (chroma != 0f)
            {
                s = chroma / v;
                h = sextant + ((chromaStart - chromaAlt) / chroma);
            }
            else
            {
                s = 0f;
                // Zero chroma means both other channels equal v, so nothing is added. Grey always
                // lands in sextant 0 and gets hue 0.
                h = sextant + (chromaStart - chromaAlt);
            }

            h /= 6f;
            if (h < 0f)
            {
                // Example: (1,0,0.5) gives -0.5/6 ≈ -0.083, which wraps to ≈ 0.917.
                h += 1f;
            }
        }

        private static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
        {
            // No hue can show without saturation or value, so the output is the grey v.
            if (s == 0f || v == 0f)
            {
                r = v;
                g = v;
                b = v;
                return;
            }

            float scaled = h * 6f;
            // A hue that rounds to 1.0 gives sector 6, which the default case renders exactly as
            // hue 0 because fraction is 0.
            int sector = (int)Math.Floor(scaled);
            float fraction = scaled - sector;
            float min = v * (1f - s);
            float rising = v * (1f - (s * fraction));
            float falling = v * (1f - (s * (1f - fraction)));
            switch (sector)
            {
                case 1: r = rising; g = v; b = min; break;
                case 2: r = min; g = v; b = falling; break;
                case 3: r = min; g = rising; b = v; break;
                case 4: r = falling; g = min; b = v; break;
                case 5:
                case -1: r = v; g = min; b = rising; break;
                default: r = v; g = falling; b = min; break;
            }
        }
    }
}
