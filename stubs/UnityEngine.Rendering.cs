// Stand-in for Unity's rendering types, lights, particles and the HDRP package (UnityEngine core,
// ParticleSystemModule, ImageConversionModule, Unity.RenderPipelines.HighDefinition); not the real
// engine. Settings are kept; nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Meshes, materials, textures, lights and particle systems that only hold their settings: a
    /// Material keeps a property table (filled only for HDRP/Lit), a ParticleSystem's module
    /// structs write through to fields on the system, and textures keep only a size.
    /// </summary>
    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>
        /// Empty here, whereas Unity computes the mesh's tangents.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        // The properties an HDRP/Lit material has; other shaders have none here.
        internal static readonly string[] LitProperties =
        {
            "_BaseColor", "_BaseColorMap", "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap",
            "_BentNormalMap", "_Metallic", "_Smoothness", "_EmissiveColor", "_SurfaceType",
        };

        public static Shader Find(string name)
        {
            // An unknown name creates and caches a new shader, whereas Unity's Shader.Find returns
            // null when no such shader exists.
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null && shader.name == "HDRP/Lit")
                foreach (var p in Shader.LitProperties) _props[p] = null;
            if (_props.ContainsKey("_BaseColor")) _props["_BaseColor"] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (var p in source._props) _props[p.Key] = p.Value;
        }

        public bool HasProperty(string name) => _props.ContainsKey(name);
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetFloat(string name, float value) { if (HasProperty(name)) _props[name] = value; }
        public void SetColor(string name, Color value) { if (HasProperty(name)) _props[name] = value; }
        public void SetTexture(string name, Texture value) { if (HasProperty(name)) _props[name] = value; }
        /// <summary>
        /// Keywords are dropped, whereas Unity records them on the material.
        /// </summary>
        public void DisableKeyword(string keyword) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; }
        // Pixels are not kept: nothing is drawn.
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Takes the size from the PNG header; the pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data is read here, whereas Unity's LoadImage also reads JPG.
            if (data == null || data.Length < 24 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored; the sprite keeps only the texture's name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        // The module settings, kept on the system so that a copy carries them.
        public bool playOnAwake = true;
        public MinMaxCurve startSpeed = new MinMaxCurve(5f);
        public bool trailsEnabled;
        public bool emissionEnabled = true;
        public Burst[] bursts = new Burst[0];
        public bool isPlaying { get; private set; }

        public MainModule main => new MainModule(this);
        public TrailModule trails => new TrailModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play(bool withChildren)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.isPlaying = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // stopBehavior is ignored, whereas in Unity StopEmittingAndClear also removes the live
            // particles.
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.isPlaying = false;
        }

        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
        }

        public struct Burst
        {
            public MinMaxCurve count;
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool playOnAwake { get => _ps.playOnAwake; set => _ps.playOnAwake = value; }
            public MinMaxCurve startSpeed { get => _ps.startSpeed; set => _ps.startSpeed = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem _ps;
            internal TrailModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.trailsEnabled; set => _ps.trailsEnabled = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.emissionEnabled; set => _ps.emissionEnabled = value; }
            public int burstCount => _ps.bursts.Length;
            public int GetBursts(Burst[] into) { int n = Math.Min(into.Length, _ps.bursts.Length); Array.Copy(_ps.bursts, into, n); return n; }
            public void SetBursts(Burst[] bursts) => _ps.bursts = (Burst[])bursts.Clone();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightTypeAndShape { Point, ConeSpot }
    public enum LightUnit { Lumen }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public HDLightTypeAndShape type;
        public float intensity, range, spotAngle, innerSpotPercent;
        public LightUnit lightUnit;
        public float shadowNearPlane;

        public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; }
        public void SetRange(float range) { this.range = range; }
        public void SetSpotAngle(float angle, float innerSpotPercent) { spotAngle = angle; this.innerSpotPercent = innerSpotPercent; }
    }

    public static class GameObjectExtension
    {
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape lightTypeAndShape)
        {
            go.AddComponent<Light>();
            var data = go.AddComponent<HDAdditionalLightData>();
            data.type = lightTypeAndShape;
            return data;
        }
    }

    public static class HDMaterial
    {
        // Keywords are not kept in the stand-in, so there is nothing to validate.
        public static void ValidateMaterial(Material material) { }
    }
}
