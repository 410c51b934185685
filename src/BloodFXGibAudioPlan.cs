using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Pure policy for the gib burst's own audio: which clip a burst plays, how loud,
    // and when it is too far away to matter. Kept separate from BloodFXGibAudio so
    // it can be tested without AudioSource.
    internal static class BloodFXGibAudioPlan
    {
        internal const float MaxDistanceMetres = 45f;

        internal const float MinDistanceMetres = 3f;

        internal const float DefaultVolume = 1f;

        internal const float MaxVolume = 1f;

        // The second clip sits under the primary one and never the reverse.
        internal const float SecondLayerRatio = 0.708f;

        // The ceiling on the two layers' combined gain.
        internal const float MaxLayeredGain = 1.41f;

        internal const float SecondLayerPitchMin = 0.9f;

        internal const float SecondLayerPitchMax = 1.1f;

        // A chunk's landing thud plays at this fraction of the set volume.
        internal const float ChunkLandRatio = 0.501f;

        // Whether a burst has anything to play and is close enough to be worth playing.
        internal static bool ShouldPlay(int clipCount, float volume, bool inViewerRange)
        {
            return clipCount > 0 && volume > 0f && inViewerRange;
        }

        // An integer clip index in [0, clipCount). Guarding roll >= 1 for a
        // non-conforming RNG keeps this from ever indexing past the clips.
        internal static int PickClip(int clipCount, float roll)
        {
            if (clipCount <= 1)
            {
                return 0;
            }

            // For example, a roll of 0.99 with 4 clips gives index 3.
            int index = (int)(roll * clipCount);
            if (index < 0)
            {
                return 0;
            }

            return index < clipCount ? index : clipCount - 1;
        }

        // A second clip different from the first.
        internal static int PickSecondClip(int clipCount, int first, float roll)
        {
            if (clipCount <= 1)
            {
                return 0;
            }

            // Picks from the clipCount − 1 others and skips past first: with 3 clips and first =
            // 1, rolls map to 0 or 2.
            int second = PickClip(clipCount - 1, roll);
            return second < first ? second : second + 1;
        }

        internal static float ClampVolume(float volume)
        {
            // A NaN volume fails both comparisons and becomes 0.
            return volume > MaxVolume ? MaxVolume : volume > 0f ? volume : 0f;
        }

        // The gains the two layers actually play at: together they never
        // exceed MaxLayeredGain, scaled down in proportion when they would.
        internal static void LayerGains(float volume, out float primary, out float secondary)
        {
            primary = ClampVolume(volume);
            secondary = primary * SecondLayerRatio;
            float combined = primary + secondary;
            if (combined > MaxLayeredGain)
            {
                float scale = MaxLayeredGain / combined;
                primary *= scale;
                secondary *= scale;
            }
        }

        internal static float LandGain(float volume, bool chunk)
        {
            float applied = ClampVolume(volume);
            return chunk ? applied * ChunkLandRatio : applied;
        }
    }
}
