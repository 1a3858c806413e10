// Stand-in for the Unity engine's rendering, physics, audio and UI components. Nothing is drawn:
// the components hold the state the plug-in reads and writes. Written for this project from the
// calls its code makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { Off, On }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum TextAlignment { Left, Center, Right }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class Shader : Object
    {
        // name -> its properties (name:type letter C colour, T texture, F float)
        static readonly Dictionary<string, string> known = new Dictionary<string, string>
        {
            { "Standard", "_Color:C _MainTex:T _EmissionColor:C _EmissionMap:T _Glossiness:F" },
            { "Sprites/Default", "_Color:C _MainTex:T" },
            { "UI/Default", "_Color:C _MainTex:T" },
            { "GUI/Text Shader", "_Color:C _MainTex:T" },
            { "Hidden/Internal-Colored", "_Color:C _SrcBlend:F _DstBlend:F _Cull:F _ZWrite:F" },
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        static readonly List<string> ids = new List<string>();
        string[] props;

        public static Shader Find(string name)
        {
            if (loaded.TryGetValue(name, out Shader s)) return s;
            if (!known.TryGetValue(name, out string p)) return null;
            // Only the five shader names in the table above are found by this stub, each with that
            // fixed property list; any other name gives null, even where Unity would find the
            // shader.
            return loaded[name] = new Shader { name = name, props = p.Split(' ') };
        }
        public static int PropertyToID(string name)
        {
            int i = ids.IndexOf(name);
            if (i < 0) { ids.Add(name); i = ids.Count - 1; }
            return i;
        }
        internal static string NameOf(int id) { return ids[id]; }
        internal bool Has(string property) { return props.Any(p => p.StartsWith(property + ":")); }
        public int GetPropertyCount() { return props.Length; }
        public string GetPropertyName(int i) { return props[i].Split(':')[0]; }
        public ShaderPropertyType GetPropertyType(int i)
        {
            char k = props[i][props[i].Length - 1];
            return k == 'C' ? ShaderPropertyType.Color : k == 'T' ? ShaderPropertyType.Texture : ShaderPropertyType.Float;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public bool HasProperty(string name) { return shader != null && shader.Has(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.NameOf(nameID), value); }
        public Color GetColor(string name) { return values.TryGetValue(name, out object v) ? (Color)v : Color.white; }
        public Color GetColor(int nameID) { return GetColor(Shader.NameOf(nameID)); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { return values.TryGetValue(name, out object v) ? v as Texture : null; }
        public void SetInt(string name, int value) { values[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// The texture format and mip-chain flag are ignored here; the stub keeps only a size and a
        /// pixel array.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Unity uploads the pixels set by SetPixel to the GPU here; this stub does nothing.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the PNG's size from its IHDR chunk; false for data that is not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            // Unlike Unity, no pixels are decoded: Resize gives a fresh pixel array, so every
            // pixel reads as Color.clear, the default of Color.
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
        static int BigEndian(byte[] d, int i) { return d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The rect, pivot and pixelsPerUnit are ignored; the sprite keeps only the texture and
            // its name.
            return new Sprite { texture = texture, name = texture.name };
        }
    }

    public class Font : Object
    {
        public Material material { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            // The size argument is ignored; the font holds only its name and a material on the
            // GUI/Text Shader.
            return new Font { name = fontname, material = new Material(Shader.Find("GUI/Text Shader")) };
        }
    }

    public class Renderer : Component
    {
        Material shared;
        [NonSerialized] bool instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial { get { return shared; } set { shared = value; instanced = false; } }
        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    shared = shared != null ? new Material(shared) { name = shared.name + " (Instance)" } : new Material(Shader.Find("Standard"));
                    instanced = true;
                }
                return shared;
            }
            set { shared = value; instanced = true; }
        }
        /// <summary>A unit box around the transform, scaled with it.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingOrder { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) { return points[index]; }
    }

    public class ParticleSystem : Component
    {
        Color start = Color.white;
        public MainModule main { get { return new MainModule(this); } }
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public Color startColor { get { return system.start; } set { system.start = value; } }
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active GameObject.</summary>
        public static Camera main { get { return FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled); } }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool isKinematic { get; set; }
    }

    public class Collider : Component { }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        /// <summary>
        /// Loading always succeeds at once here, with no Loading state in between.
        /// </summary>
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The channels and stream arguments are ignored; only the name and the length in
            // seconds are kept.
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Nothing is played, so isPlaying never goes back to false once set, unlike Unity, where
        /// it does when the clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; }

        /// <summary>A one-shot audio object at the point that lives for the clip's length.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip; src.volume = volume;
            src.Play();
            Destroy(go, clip.length);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
