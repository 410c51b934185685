// Stand-in for the HD Render Pipeline's decal projector and pipeline asset (engine stand-in):
// UnityEngine.Rendering.HighDefinition.DecalProjector keeps the box, fade and layer state the
// plugin writes; HDRenderPipelineAsset reports the decal support it was given.
using System;

namespace UnityEngine.Rendering.HighDefinition
{
    [Flags]
    public enum DecalLayerEnum
    {
        Nothing = 0,
        DecalLayerDefault = 1 << 0,
        DecalLayer1 = 1 << 1,
        DecalLayer2 = 1 << 2,
        DecalLayer3 = 1 << 3,
        DecalLayer4 = 1 << 4,
        DecalLayer5 = 1 << 5,
        DecalLayer6 = 1 << 6,
        DecalLayer7 = 1 << 7,
        Everything = 0xFF
    }

    public enum DecalScaleMode
    {
        ScaleInvariant = 0,
        InheritFromHierarchy = 1
    }

    public partial class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public float drawDistance { get; set; } = 1000f;
        public float fadeScale { get; set; } = 0.9f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public Vector2 uvScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 uvBias { get; set; }
        public DecalLayerEnum decalLayerMask { get; set; } = DecalLayerEnum.DecalLayerDefault;
        public DecalScaleMode scaleMode { get; set; } = DecalScaleMode.ScaleInvariant;

        private float _fadeFactor = 1f;

        // A projector can draw when it has a material and a box with volume.
        public bool IsValid() => material != null && size.x > 0f && size.y > 0f && size.z > 0f;

        public float fadeFactor
        {
            get { return _fadeFactor; }
            set { _fadeFactor = Mathf.Clamp01(value); }
        }
    }

    public struct RenderPipelineSettings
    {
        public bool supportDecals;
        public bool supportDecalLayers;
    }

    public partial class HDRenderPipelineAsset : RenderPipelineAsset
    {
        // Stand-in: the host fills in what its pipeline supports.
        public RenderPipelineSettings currentPlatformRenderPipelineSettings { get; set; }
    }
}
