// Stand-in for Unity's rendering, animation and URP types (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.Universal). Nothing is drawn: each holds what the mod writes so the host can read it back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool allowXRRendering { get; set; } = true;
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack { get; } = new();
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum HumanBodyBones { Hips, Spine, Chest, UpperChest, Neck, Head, Jaw, LeftEye, RightEye, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }

    public class Shader : Object
    {
        /// <summary>
        /// This is always true here, while Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        // The game ships every shader the mod asks for.
        public static Shader Find(string name) => new() { name = name };
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture { }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int width;
        /// <summary>
        /// The format, mip chain and linear flag are ignored, and only the pixel array is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) { this.width = width; pixels = new Color[width * height]; }
        public static Texture2D whiteTexture { get; } = Make(Color.white);
        static Texture2D Make(Color c) { var t = new Texture2D(1, 1, TextureFormat.RGBA32, false); t.SetPixel(0, 0, c); return t; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// This does nothing here, while Unity's Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public bool enableInstancing { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => values.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => SetColor("_Color", value); }
        /// <summary>
        /// This is always true, unlike Unity, which checks the material's shader for the property.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var t) ? t as Texture : null;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void EnableKeyword(string keyword) => values["keyword:" + keyword] = true;
        public void SetOverrideTag(string tag, string value) => values["tag:" + tag] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var c) ? (Color)c : default;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector4[] tangents { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        /// <summary>
        /// This is empty here, while Unity recomputes the mesh bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.values.Clear();
            foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool stereoEnabled { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        /// <summary>
        /// This copies only these fields and the pose, while Unity's CopyFrom copies all of the
        /// other camera's settings.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            depth = other.depth; fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane;
            stereoTargetEye = other.stereoTargetEye; targetTexture = other.targetTexture; targetDisplay = other.targetDisplay;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public class Animator : Behaviour
    {
        // The avatar's humanoid mapping, filled in by whoever builds the rig.
        public readonly Dictionary<HumanBodyBones, Transform> humanBones = new();
        public bool isHuman => humanBones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => humanBones.TryGetValue(bone, out var t) && t ? t : null;
    }
}
