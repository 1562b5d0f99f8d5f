/*
 * Stand-in for the Unity engine's renderers, meshes, materials and halo (UnityEngine.CoreModule).
 * They hold the settings the plug-in reads and writes; EngineLoop decides from them what each
 * camera draws. Nothing is rendered.
 */
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private const int WholeRenderer = -1;
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private readonly List<Material> materials = new List<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool forceRenderingOff { get; set; }

        public void GetSharedMaterials(List<Material> result)
        {
            result.Clear();
            result.AddRange(materials);
        }

        public void SetSharedMaterials(List<Material> value)
        {
            materials.Clear();
            materials.AddRange(value);
        }

        public bool HasPropertyBlock() => blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, WholeRenderer);
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, WholeRenderer);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock own))
            {
                block.CopyFrom(own);
            }
        }

        /// <summary>An empty or null block clears the one that was set.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (block == null || block.isEmpty)
            {
                blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock own = new MaterialPropertyBlock();
            own.CopyFrom(block);
            blocks[materialIndex] = own;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        private Transform[] boneArray = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;

        /// <summary>The getter returns a copy, as the engine's does.</summary>
        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = (Transform[])value.Clone();
        }

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float weight) ? weight : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Settable here; in Unity this count is read-only and follows the blend shapes stored in
        /// the mesh.
        /// </summary>
        public int blendShapeCount { get; set; }
        public Bounds bounds { get; set; }
    }

    public sealed class Material : Object
    {
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, float> values = new Dictionary<string, float>();

        public bool isEmpty => values.Count == 0;

        /// <summary>
        /// Only float values are kept here; Unity's block also holds colours, vectors, matrices and
        /// textures through its other setters.
        /// </summary>
        public void SetFloat(string name, float value) => values[name] = value;
        public void Clear() => values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<string, float> value in other.values)
            {
                values[value.Key] = value.Value;
            }
        }
    }

    /// <summary>The engine's halo component; the flashlight copies its size and colour.</summary>
    public sealed class Halo : Behaviour
    {
        public float size { get; set; }
        public Color color { get; set; }
    }

    public enum MotionVectorGenerationMode
    {
        Camera,
        Object,
        ForceNoMotion
    }

    public enum SkinQuality
    {
        Auto,
        Bone1,
        Bone2,
        Bone4 = 4
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
        BlendProbesAndSkybox,
        Simple
    }
}
