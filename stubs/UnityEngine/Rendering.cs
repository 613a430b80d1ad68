// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: meshes, materials, textures, renderers, lights and cameras.
// Nothing is drawn; these hold their data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0], normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private Color32[] colorArray = new Color32[0];
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])colorArray.Clone(); set => colorArray = (Color32[])value.Clone(); }
        public int vertexCount => positions.Length;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }

        // All submeshes' triangles; setting them leaves one submesh.
        public int[] triangles
        {
            get => submeshes.SelectMany(indices => indices).ToArray();
            set
            {
                submeshes.Clear();
                submeshes.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public void Clear()
        {
            positions = normalArray = new Vector3[0];
            uvArray = new Vector2[0];
            colorArray = new Color32[0];
            submeshes.Clear();
            submeshes.Add(new int[0]);
            bounds = default;
        }

        public void RecalculateBounds()
        {
            var box = new Bounds(positions.Length > 0 ? positions[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 position in positions) box.Encapsulate(position);
            bounds = box;
        }

        // Tangents are not kept, as nothing is drawn.
        public void RecalculateTangents()
        {
        }

        /// <summary>
        /// Only the flag changes here, and the vertices, triangles and other arrays still read as
        /// before. In Unity, a mesh marked no longer readable stops giving its data to scripts.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            submeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return positions.Length > 0;
                case VertexAttribute.Normal: return normalArray.Length > 0;
                case VertexAttribute.Color: return colorArray.Length > 0;
                default: return uvArray.Length > 0;
            }
        }

        internal void CopyFrom(Mesh source, Vector3 scale)
        {
            positions = source.positions.Select(position => Vector3.Scale(position, scale)).ToArray();
            normalArray = source.normals;
            uvArray = source.uv;
            colorArray = source.colors32;
            submeshes.Clear();
            submeshes.AddRange(source.submeshes.Select(indices => (int[])indices.Clone()));
            RecalculateBounds();
        }

        // The unit cube of a primitive: four corners and two triangles a face.
        internal static Mesh Cube()
        {
            var mesh = new Mesh { name = "Cube" };
            var corners = new List<Vector3>();
            var faces = new List<Vector3>();
            var indices = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                for (int side = -1; side <= 1; side += 2)
                {
                    var normal = new Vector3();
                    normal[axis] = side;
                    int u = (axis + 1) % 3, v = (axis + 2) % 3, first = corners.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 point = normal * 0.5f;
                        point[u] = (corner == 1 || corner == 2 ? 0.5f : -0.5f) * side;
                        point[v] = corner >= 2 ? 0.5f : -0.5f;
                        corners.Add(point);
                        faces.Add(normal);
                    }
                    indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            mesh.positions = corners.ToArray();
            mesh.normalArray = faces.ToArray();
            mesh.uvArray = corners.Select((corner, index) => new Vector2(index % 4 == 1 || index % 4 == 2 ? 1f : 0f, index % 4 >= 2 ? 1f : 0f)).ToArray();
            mesh.triangles = indices.ToArray();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // The keywords the shader knows: those ever enabled on a material that uses it.
        internal readonly HashSet<string> keywords = new HashSet<string>();

        // Each name finds one shader, made the first time it is asked for.
        public static Shader Find(string name)
        {
            // A name that no shader has still gets a new shader here. Unity's Shader.Find gives
            // null for such a name.
            if (!shaders.TryGetValue(name, out Shader shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(this);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly List<string> keywords = new List<string>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
            foreach (var pair in source.floats) floats[pair.Key] = pair.Value;
            foreach (var pair in source.textures) textures[pair.Key] = pair.Value;
            keywords.AddRange(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set
            {
                keywords.Clear();
                foreach (string keyword in value) EnableKeyword(keyword);
            }
        }

        public LocalKeyword[] enabledKeywords => keywords.Select(keyword => shader.keywordSpace.FindKeyword(keyword)).Where(keyword => keyword.isValid).ToArray();

        // A material has the properties that were given a value on it or on the material it copies.
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture value) ? value : null;
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();

        // No shader here declares tags.
        public string GetTag(string tag, bool searchFallbacks) => "";

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
            shader?.keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => keyword.isValid && keywords.Contains(keyword.name);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color value) ? value : default;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.colors.Clear();
            foreach (var pair in colors) other.colors[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private Bounds localBox;
        private bool localBoxSet;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// This is true whenever the renderer is enabled, not forced off and active in the
        /// hierarchy, since nothing culls here. In Unity it is true only while some camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                materials = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        // The box of what is drawn, in the renderer's own space: as set, or from its mesh.
        public Bounds localBounds
        {
            get => localBoxSet ? localBox : MeshBounds();
            set
            {
                localBox = value;
                localBoxSet = true;
            }
        }

        internal virtual Bounds MeshBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh ? mesh.bounds : default;
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return world;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => block.CopyTo(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyTo(block);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds MeshBounds() => sharedMesh ? sharedMesh.bounds : default;

        // Without bones, the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh) mesh.CopyFrom(sharedMesh, useScale ? transform.lossyScale : Vector3.one);
        }
    }

    public enum LineTextureMode
    {
        Stretch,
        Tile,
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        internal override Bounds MeshBounds()
        {
            if (positions.Length == 0) return default;
            var box = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 position in positions) box.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(position) : position);
            return box;
        }
    }

    public sealed class ParticleSystem : Component
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    // A perspective camera looking along its forward axis at a screen of Screen.width x Screen.height.
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;

        public float fieldOfView { get; set; } = 60f;

        private static float Aspect => (float)Screen.width / Screen.height;
        private float Slope => Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2f) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2f);

        // x and y in pixels from the bottom left, z the distance ahead of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x = local.x / (local.z * Slope * Aspect), y = local.y / (local.z * Slope);
            return new Vector3((x + 1f) / 2f * Screen.width, (y + 1f) / 2f * Screen.height, local.z);
        }

        public Ray ViewportPointToRay(Vector3 pos) =>
            new Ray(transform.position, transform.rotation * new Vector3((pos.x * 2f - 1f) * Slope * Aspect, (pos.y * 2f - 1f) * Slope, 1f));
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();

        // The group keeps no box of its own.
        public void RecalculateBounds()
        {
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely,
    }

    public enum AnimatorUpdateMode
    {
        Normal,
        Fixed,
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    // No animation runs: a controller gives one layer that stays in its first state.
    public class Animator : Behaviour
    {
        public bool isInitialized => runtimeAnimatorController && isActiveAndEnabled;
        public int layerCount => runtimeAnimatorController ? 1 : 0;
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        // Rows from the bottom up, as textures are read.
        internal Color32[] pixels = new Color32[0];

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        /// <summary>
        /// Both arguments are ignored, so GetPixels32 keeps working after makeNoLongerReadable.
        /// Unity refuses to read the pixels of a texture that has been made no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        // Copies the given part of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture, nothing is copied here. Unity reads from the screen
            // in that case.
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fromX = (int)source.x + x, fromY = (int)source.y + y, toX = destX + x, toY = destY + y;
                    if (from == null || fromX >= from.width || fromY >= from.height || toX >= width || toY >= height) continue;
                    pixels[toY * width + toX] = from.pixels[fromY * from.width + fromX];
                }
        }

        // Takes the size from a PNG's header; the picture itself is not decoded and reads blank.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only data with a PNG header is accepted, so JPG data gives false here. Unity's
            // LoadImage loads JPG as well.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G' || data[12] != 'I' || data[15] != 'R') return false;
            Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];

        // A PNG of the pixels: 8-bit RGBA, rows from the top, one zlib stream.
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 pixel = pixels[y * width + x];
                    raw.Write(new[] { pixel.r, pixel.g, pixel.b, pixel.a }, 0, 4);
                }
            }
            byte[] data = raw.ToArray();
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x01);
            using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte value in data)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            WriteBigEndian(zlib, b << 16 | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new MemoryStream();
            WriteBigEndian(header, (uint)width);
            WriteBigEndian(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteBigEndian(Stream stream, uint value) =>
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] body = type.Select(letter => (byte)letter).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte value in body)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteBigEndian(png, (uint)data.Length);
            png.Write(body, 0, body.Length);
            WriteBigEndian(png, ~crc);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);

        public static RenderTexture active { get; set; }
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the screen reads as opaque black.
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            for (int i = 0; i < renderTexture.pixels.Length; i++) renderTexture.pixels[i] = new Color32(0, 0, 0, 255);
        }
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight,
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept, and rect, pivot, pixelsPerUnit, extrude and meshType are
        /// dropped. A Unity sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture };
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off,
        Front,
        Back,
    }

    public enum GraphicsDeviceType
    {
        Null,
        Vulkan,
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
    }

    public enum VertexAttribute
    {
        Position,
        Normal,
        Color,
        TexCoord0,
    }

    public struct LocalKeyword
    {
        internal LocalKeyword(string name, bool isValid)
        {
            this.name = name;
            this.isValid = isValid;
        }

        public string name { get; }
        public bool isValid { get; }
    }

    public struct LocalKeywordSpace
    {
        private readonly Shader shader;

        internal LocalKeywordSpace(Shader shader) => this.shader = shader;

        public LocalKeyword FindKeyword(string name) => new LocalKeyword(name, shader != null && shader.keywords.Contains(name));
    }
}
