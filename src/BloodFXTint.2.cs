using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One tinted material instance per exact hit tint, cached for the
/// session. Tinting the shared prefab material would repaint every impact,
/// and instancing per hit would break batching, so the cache is bounded by
/// distinct tints, never by hit count.
///
/// The main colour takes the tint's hue, the secondary a darker shade of
/// it, and the specular highlight a brightened hue. Alpha is kept as-is.
/// </summary>
internal static class BloodFXTint
{
    private const string MainColorProperty = "_MainColor";
    private const string SecondaryColorProperty = "_SecondaryColor";
    private const string SpecularColorProperty = "_SpecularColor";

    /// <summary>
    /// Secondary colour is the tint scaled by 0.51, e.g. red (1,0,0) gives (0.51,0,0).
    /// </summary>
    private const float SecondaryFactor = 0.51f;
    /// <summary>
    /// Specular is 70% of the way to white, e.g. red (1,0,0) gives (1,0.7,0.7).
    /// </summary>
    private const float SpecularWhiteMix = 0.70f;

    private static readonly Dictionary<long, Material> Instances = new Dictionary<long, Material>(8);

    /// <summary>
    /// Alpha zero marks an untinted request; the tint's alpha is never written to a material.
    /// </summary>
    internal static bool IsTinted(Color tint) => tint.a > 0f;

    /// <summary>
    /// Points the prefab instance's projector at the tint-keyed material
    /// instance. No-op for untinted requests or projector-less prefabs.
    /// </summary>
    internal static void ApplyDecalTint(GameObject instance, Color tint)
    {
        if (instance == null || !IsTinted(tint))
        {
            return;
        }
        DecalProjector projector = instance.GetComponent<DecalProjector>();
        if (projector == null)
        {
            // Includes inactive children, so a prefab whose projector starts disabled is still
            // tinted.
            projector = instance.GetComponentInChildren<DecalProjector>(true);
        }
        if (projector == null)
        {
            return;
        }
        Material resolved = Resolve(projector.material, tint);
        if (resolved != null)
        {
            projector.material = resolved;
        }
    }

    private static Material Resolve(Material source, Color tint)
    {
        if (source == null || !IsTinted(tint))
        {
            return source;
        }
        long key = Key(source, tint);
        // A cached entry whose material was destroyed reads as null and is rebuilt under the same
        // key.
        if (Instances.TryGetValue(key, out Material existing) && existing != null)
        {
            return existing;
        }
        // The new material copy is protected from unload with HideAndDontSave.
        Material instance = new Material(source)
        {
            name = source.name + "_ZENRIRIXTint",
            hideFlags = HideFlags.HideAndDontSave,
        };
        SetHue(instance, MainColorProperty, tint);
        // Multiplying a Color scales alpha too, but SetHue discards the incoming alpha.
        SetHue(instance, SecondaryColorProperty, tint * SecondaryFactor);
        SetHue(instance, SpecularColorProperty, Color.Lerp(tint, Color.white, SpecularWhiteMix));
        Instances[key] = instance;
        BloodFXBootstrap.Trace(
            "tint material created source='" + source.name + "' "
            + string.Format("tint=({0:0.##},{1:0.##},{2:0.##}) cached={3}.", tint.r, tint.g, tint.b, Instances.Count));
        return instance;
    }

    /// <summary>
    /// Replaces the colour's hue while preserving its alpha. Properties
    /// missing from this prefab variant are skipped, never defaulted.
    /// </summary>
    private static void SetHue(Material material, string property, Color hue)
    {
        if (!material.HasProperty(property))
        {
            return;
        }
        float alpha = material.GetColor(property).a;
        material.SetColor(property, new Color(hue.r, hue.g, hue.b, alpha));
    }

    private static long Key(Material source, Color tint)
    {
        // Each channel is quantised to 8 bits, so tints differing by less than about 1/255 share
        // one material; e.g. (1,0,0) packs to 0xFF0000.
        int rgb = (Quantise(tint.r) << 16) | (Quantise(tint.g) << 8) | Quantise(tint.b);
        // The upper 32 bits are the source instance id and the lower 24 are RGB; the uint cast
        // stops a negative id sign-extending over the colour bits.
        return ((long)(uint)source.GetInstanceID() << 32) | (uint)rgb;
    }

    private static int Quantise(float channel)
    {
        // Values outside 0..1, such as HDR colours, clamp to 0 or 255.
        return Mathf.Clamp(Mathf.RoundToInt(channel * 255f), 0, 255);
    }
}
