// Part of the stand-in for the host game and its engine (rendering, cameras, physics shapes): inert, holds values only.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width = 1, height = 1;
        private Color32[] pixels;
        internal Color32[] Pixels { get { if (pixels == null || pixels.Length != width * height) pixels = new Color32[Math.Max(0, width * height)]; return pixels; } }
    }
    public partial class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = White();
        /// <summary>
        /// The format and mip chain arguments are ignored; only width and height are kept.
        /// </summary>
        public Texture2D(int _width, int _height, TextureFormat _format, bool _mipChain) { width = _width; height = _height; }
        private static Texture2D White()
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            Array.Fill(t.Pixels, new Color32(255, 255, 255, 255));
            return t;
        }
        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }
        public void SetPixels32(Color32[] _colors) { Color32[] p = Pixels; Array.Copy(_colors, p, Math.Min(_colors.Length, p.Length)); }
        /// <summary>Copies a block of <see cref="RenderTexture.active"/> into this texture at (_destX, _destY).</summary>
        public void ReadPixels(Rect _source, int _destX, int _destY)
        {
            RenderTexture s = RenderTexture.active;
            if (s == null) return;
            Color32[] from = s.Pixels, to = Pixels;
            for (int y = 0; y < (int)_source.height && y + _destY < height; y++)
                for (int x = 0; x < (int)_source.width && x + _destX < width; x++)
                {
                    int sx = (int)_source.x + x, sy = (int)_source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < s.width && sy < s.height && x + _destX >= 0 && y + _destY >= 0) to[(y + _destY) * width + x + _destX] = from[sy * s.width + sx];
                }
        }
        /// <summary>
        /// Does nothing, unlike Unity, which compresses the texture into a compressed format.
        /// </summary>
        public void Compress(bool _highQuality) { }
        /// <summary>
        /// Does nothing, unlike Unity, which uploads the pixels to the GPU. With
        /// _makeNoLongerReadable true, Unity also drops the CPU copy so later pixel reads fail,
        /// while here the pixels stay readable.
        /// </summary>
        public void Apply(bool _updateMipmaps, bool _makeNoLongerReadable) { }
    }
    public class Texture2DArray : Texture
    {
        public int depth = 1, mipmapCount = 1, graphicsFormat;
        public TextureFormat format = TextureFormat.RGBA32;
        public bool isReadable;
    }
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int _width, int _height, int _depthBuffer, RenderTextureFormat _format, RenderTextureReadWrite _readWrite) { return new RenderTexture { width = _width, height = _height }; }
        public static void ReleaseTemporary(RenderTexture _temp) { Destroy(_temp); }
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size.</summary>
        public static void Blit(Texture _source, RenderTexture _dest)
        {
            if (_source == null || _dest == null) return;
            Color32[] s = _source.Pixels, d = _dest.Pixels;
            if (s.Length == 0) return;
            for (int y = 0; y < _dest.height; y++)
                for (int x = 0; x < _dest.width; x++) d[y * _dest.width + x] = s[y * _source.height / _dest.height * _source.width + x * _source.width / _dest.width];
        }
    }
    public static class QualitySettings { public static int vSyncCount = 1; }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> all = new List<Camera>();
        public static Camera main;
        public float fieldOfView = 65f;
        public float depth;
        public int cullingMask = -1;
        public float nearClipPlane = 0.1f, farClipPlane = 1000f;

        public Camera() { all.Add(this); }
        public static Camera[] allCameras { get { all.RemoveAll(c => c.destroyed); return all.FindAll(c => c.isActiveAndEnabled).ToArray(); } }
        public void CopyFrom(Camera _other)
        {
            fieldOfView = _other.fieldOfView; depth = _other.depth; cullingMask = _other.cullingMask;
            nearClipPlane = _other.nearClipPlane; farClipPlane = _other.farClipPlane;
            if (transform != null && _other.transform != null) { transform.position = _other.transform.position; transform.rotation = _other.transform.rotation; }
        }
        /// <summary>Perspective projection on a <see cref="Screen"/>-sized view, y up, z the distance ahead.</summary>
        public Vector3 WorldToScreenPoint(Vector3 _position)
        {
            Vector3 l = transform != null ? transform.InverseTransformPoint(_position) : _position;
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * (l.z == 0f ? 1e-5f : l.z);
            return new Vector3((l.x / (t * Screen.width / Screen.height) + 1f) * 0.5f * Screen.width, (l.y / t + 1f) * 0.5f * Screen.height, l.z);
        }
        internal override Object Clone() { Camera c = (Camera)base.Clone(); all.Add(c); return c; }
    }
    public class Collider : Component
    {
        public bool enabled = true;
        public Bounds bounds;
    }
}

public class NGuiWdwInGameHUD : MonoBehaviour
{
    public bool showCrosshair = true;
    public Texture CrosshairTexture = Texture2D.whiteTexture;
}

namespace Audio
{
    /// <summary>The game's sounds: nothing is heard; the last sounds played are kept.</summary>
    public static class Manager
    {
        public static readonly List<string> Played = new List<string>();
        public static void Play(Entity _entity, string _sound, float _volume = 1f, bool _wantHandle = false) { Note(_sound); }
        public static void Play(Vector3 _pos, string _sound, int _entityId = -1, bool _wantHandle = false) { Note(_sound); }
        public static void PlayInsidePlayerHead(string _sound, int _entityId = -1, float _delay = 0f, bool _isLooping = false, bool _isUnique = false) { Note(_sound); }
        public static void BroadcastPlay(Vector3 _pos, string _sound, float _delay = 0f) { Note(_sound); }
        public static void BroadcastPlay(Entity _entity, string _sound, bool _signalOnly = false) { Note(_sound); }
        public static void BroadcastPlay(Entity _entity, Vector3 _pos, string _sound) { Note(_sound); }
        public static void Stop(int _entityId, string _sound) { }
        private static void Note(string _s) { if (string.IsNullOrEmpty(_s)) return; Played.Add(_s); if (Played.Count > 100) Played.RemoveAt(0); }
    }
}

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly List<string> names = new List<string>();
        public bool isSupported = true;

        /// <summary>
        /// Makes and caches a shader for any name, unlike Unity, which returns null when no shader
        /// of that name exists.
        /// </summary>
        public static Shader Find(string _name) { if (!found.TryGetValue(_name, out Shader s)) found[_name] = s = new Shader { name = _name }; return s; }
        public static int PropertyToID(string _name) { if (!ids.TryGetValue(_name, out int i)) { ids[_name] = i = names.Count; names.Add(_name); } return i; }
        /// <summary>
        /// Reports no properties, with default types and empty names, unlike Unity, which describes
        /// the properties the shader declares.
        /// </summary>
        public int GetPropertyCount() { return 0; }
        public ShaderPropertyType GetPropertyType(int _propertyIndex) { return default; }
        public string GetPropertyName(int _propertyIndex) { return ""; }
    }

    /// <summary>Keeps every colour, float and texture set on it by property; HasProperty is true for a property that holds a value.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<int, object> props = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader;
        public int renderQueue = 2000;
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader _shader) { shader = _shader; }
        public Material(Material _source)
        {
            name = _source.name; shader = _source.shader; renderQueue = _source.renderQueue;
            enableInstancing = _source.enableInstancing; globalIlluminationFlags = _source.globalIlluminationFlags;
            props = new Dictionary<int, object>(_source.props); keywords = new HashSet<string>(_source.keywords); tags = new Dictionary<string, string>(_source.tags);
        }
        internal override Object Clone() { return new Material(this); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } }
        public bool HasProperty(string _name) { return HasProperty(Shader.PropertyToID(_name)); }
        public bool HasProperty(int _nameID) { return props.ContainsKey(_nameID); }
        public bool HasColor(string _name) { return props.TryGetValue(Shader.PropertyToID(_name), out object v) && v is Color; }
        public Color GetColor(string _name) { return GetColor(Shader.PropertyToID(_name)); }
        public Color GetColor(int _nameID) { return props.TryGetValue(_nameID, out object v) && v is Color c ? c : default; }
        public void SetColor(string _name, Color _value) { props[Shader.PropertyToID(_name)] = _value; }
        public float GetFloat(string _name) { return props.TryGetValue(Shader.PropertyToID(_name), out object v) && v is float f ? f : 0f; }
        public void SetFloat(string _name, float _value) { props[Shader.PropertyToID(_name)] = _value; }
        public void SetInt(string _name, int _value) { SetFloat(_name, _value); }
        public Texture GetTexture(string _name) { return props.TryGetValue(Shader.PropertyToID(_name), out object v) ? v as Texture : null; }
        public void SetTexture(string _name, Texture _value) { props[Shader.PropertyToID(_name)] = _value; }
        public string[] GetTexturePropertyNames()
        {
            List<string> l = new List<string>();
            // Lists only the property names that hold a texture or null value on this material,
            // unlike Unity, which lists the texture properties of the shader.
            foreach (KeyValuePair<int, object> p in props) if (p.Value == null || p.Value is Texture) l.Add(Shader.names[p.Key]);
            return l.ToArray();
        }
        public void EnableKeyword(string _keyword) { keywords.Add(_keyword); }
        public void DisableKeyword(string _keyword) { keywords.Remove(_keyword); }
        public void SetOverrideTag(string _tag, string _value) { tags[_tag] = _value; }
    }
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive }

    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int _nameID, Color _value) { colors[_nameID] = _value; }
    }

    /// <summary>Holds its materials (reading <see cref="materials"/> gives it its own copies, once each) and its property block.</summary>
    public partial class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private HashSet<Material> own = new HashSet<Material>();
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled = true, receiveShadows = true, forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Bounds localBounds;

        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && !own.Contains(mats[i])) { mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" }; own.Add(mats[i]); }
                return (Material[])mats.Clone();
            }
        }
        /// <summary>
        /// A zero-size box at the transform position, unlike Unity, whose world bounds enclose the
        /// rendered mesh.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); } }
        /// <summary>
        /// Depends only on the enabled flags and the active state, unlike Unity, where it is true
        /// only while some camera sees the renderer.
        /// </summary>
        public bool isVisible { get { return enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy; } }
        public void GetPropertyBlock(MaterialPropertyBlock _properties) { _properties.colors.Clear(); foreach (KeyValuePair<int, Color> c in block.colors) _properties.colors[c.Key] = c.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock _properties)
        {
            block = new MaterialPropertyBlock();
            if (_properties != null) foreach (KeyValuePair<int, Color> c in _properties.colors) block.colors[c.Key] = c.Value;
        }
        internal override Object Clone()
        {
            Renderer r = (Renderer)base.Clone();
            r.mats = (Material[])mats.Clone(); r.own = new HashSet<Material>(); r.SetPropertyBlock(block);
            return r;
        }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }
    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, Math.Max(0, value)); } }
        public void SetPosition(int _index, Vector3 _position) { if (_index >= 0 && _index < points.Length) points[_index] = _position; }
        public void SetPositions(Vector3[] _positions) { Array.Copy(_positions, points, Math.Min(_positions.Length, points.Length)); }
        internal override Object Clone() { LineRenderer l = (LineRenderer)base.Clone(); l.points = (Vector3[])points.Clone(); return l; }
    }
    public partial class TrailRenderer : Renderer { public void Clear() { } }
    public partial class ParticleSystemRenderer : Renderer { }

    /// <summary>Its modules are views on the system: a value set through a module stays on the system.</summary>
    public partial class ParticleSystem : Component
    {
        private MinMaxGradient startTint = new MinMaxGradient(Color.white), lifeTint = new MinMaxGradient(Color.white);
        private float sizeMultiplier = 1f, rateTime = 10f, rateDistance;
        private int maxCount = 1000;
        private bool lifeOn;

        public MainModule main { get { return new MainModule { ps = this }; } }
        public EmissionModule emission { get { return new EmissionModule { ps = this }; } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule { ps = this }; } }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxGradient startColor { get { return ps.startTint; } set { ps.startTint = value; } }
            public float startSizeMultiplier { get { return ps.sizeMultiplier; } set { ps.sizeMultiplier = value; } }
            public int maxParticles { get { return ps.maxCount; } set { ps.maxCount = value; } }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public float rateOverTimeMultiplier { get { return ps.rateTime; } set { ps.rateTime = value; } }
            public float rateOverDistanceMultiplier { get { return ps.rateDistance; } set { ps.rateDistance = value; } }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get { return ps.lifeOn; } set { ps.lifeOn = value; } }
            public MinMaxGradient color { get { return ps.lifeTint; } set { ps.lifeTint = value; } }
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color _color) : this() { mode = ParticleSystemGradientMode.Color; color = _color; }
            public MinMaxGradient(Gradient _gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = _gradient; }
        }
    }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] _colorKeys, GradientAlphaKey[] _alphaKeys) { colorKeys = _colorKeys; alphaKeys = _alphaKeys; }
    }
    public partial struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color _col, float _time) { color = _col; time = _time; } }
    public partial struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float _alpha, float _time) { alpha = _alpha; time = _time; } }

    public partial class Font : Object { public Material material; }
    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public int fontSize;
        public float characterSize = 1f;
        public Color color = Color.white;
    }
    public partial class Light : Behaviour { }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Texture = 4 }
}
