// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.Universal): renderers, meshes, materials, textures, sprites, camera, light,
// volumes. Plain holders: nothing is drawn; textures keep real pixels and PNG bytes (BigGustave).
using System;
using System.Collections.Generic;
using System.Linq;
using BigGustave;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Dictionary<string, Color> block = new();
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.colors);
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
        /// <summary>
        /// Transforms only the centre and scales the size by the absolute lossy scale, ignoring
        /// rotation, whereas Unity's world bounds enclose the rotated box.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(local.center),
                    Vector3.Scale(new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)), local.size));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> shapes = new();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds => localBounds;
        public float GetBlendShapeWeight(int index) => shapes.GetValueOrDefault(index);
        public void SetBlendShapeWeight(int index, float value) => shapes[index] = value;
        /// <summary>
        /// Copies the shared mesh's vertices unchanged, ignoring bones and blend shape weights,
        /// whereas Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) => mesh.vertices = sharedMesh ? sharedMesh.vertices : Array.Empty<Vector3>();
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = Array.Empty<Vector3>();
        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = (Vector3[])value.Clone();
                if (points.Length == 0) { bounds = default; return; }
                Vector3 min = points[0], max = points[0];
                foreach (var p in points)
                {
                    min = new(MathF.Min(min.x, p.x), MathF.Min(min.y, p.y), MathF.Min(min.z, p.z));
                    max = new(MathF.Max(max.x, p.x), MathF.Max(max.y, p.y), MathF.Max(max.z, p.z));
                }
                bounds = new Bounds((min + max) / 2, max - min);
            }
        }
        public int vertexCount => points.Length;
        public int subMeshCount { get; set; } = 1;
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which counts the mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public Bounds bounds { get; set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new();
        /// <summary>
        /// Any name yields a shader, created once and cached, while Unity returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var s) && s ? s : known[name] = new Shader { name = name };
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new();
        HashSet<string> keywords = new();
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new(source.colors);
            keywords = new(source.keywords);
        }
        public Shader shader { get; set; }
        /// <summary>
        /// True only for colours already set on this material, whereas Unity asks the shader
        /// whether it declares the property.
        /// </summary>
        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors.GetValueOrDefault(property);
        public void SetColor(string property, Color value) => colors[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        internal override Object Copy()
        {
            var m = (Material)base.Copy();
            m.colors = new(colors);
            m.keywords = new(keywords);
            return m;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.GetValueOrDefault(name);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
        internal override Object Copy()
        {
            var t = (Texture)base.Copy();
            t.pixels = (Color32[])pixels.Clone();
            return t;
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }
        public TextureFormat format { get; }
        /// <summary>
        /// Out-of-range coordinates are always clamped, ignoring wrapMode, while Unity clamps or
        /// repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public void SetPixels(Color[] colors) => pixels = colors.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length * 4) throw new ArgumentException("Not enough data provided");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[4 * i], data[4 * i + 1], data[4 * i + 2], data[4 * i + 3]);
        }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var t = new RenderTexture();
            t.Resize(width, height);
            return t;
        }
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies by nearest-pixel sampling and leaves RenderTexture.active alone, whereas Unity
        /// draws the source through a shader and makes dest the active target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            tex.Resize(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, png.Height - 1 - y);
                    tex.pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var png = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.pixels[y * tex.width + x];
                    png.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, tex.height - 1 - y);
                }
            return png.Save();
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new() { name = fontnames.FirstOrDefault() ?? "" };
    }

    public struct LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get; set; }
        /// <summary>
        /// Knows only the built-in layer names, so other names give -1 here even where a Unity
        /// project defines them.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(builtIn, layerName ?? "");
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Fixed here, where a Unity camera has a settable fieldOfView, 60 by default.
        /// </summary>
        const float FieldOfView = 60;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = MathF.Tan(FieldOfView * Mathf.Deg2Rad / 2) * local.z, aspect = (float)Screen.width / Screen.height;
            return new Vector3(0.5f + local.x / (f * aspect) / 2, 0.5f + local.y / f / 2, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float f = MathF.Tan(FieldOfView * Mathf.Deg2Rad / 2), aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((pos.x / Screen.width * 2 - 1) * f * aspect, (pos.y / Screen.height * 2 - 1) * f, 1);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public sealed class Light : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public class VolumeComponent : ScriptableObject { }

    public class ClampedFloatParameter
    {
        internal float value;
        /// <summary>
        /// Stores the value unclamped, whereas Unity clamps it to the parameter's min and max and
        /// marks it overridden.
        /// </summary>
        public void Override(float x) => value = x;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter saturation { get; } = new();
    }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = new() { value = 1 };
    }
}
