// UnityEngine stand-in (engine: plain stand-in). Meshes, materials and textures hold their data;
// nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        internal static Mesh Cube { get; } = new Mesh
        {
            name = "Cube",
            vertices = new[]
            {
                new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f),
                new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f),
            },
            triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 },
        };

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public int vertexCount => _vertices.Length;
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        /// <summary>
        /// In this stub, normals can only be set by RecalculateNormals, unlike Unity, where they
        /// can also be assigned.
        /// </summary>
        public Vector3[] normals { get; private set; } = new Vector3[0];

        public Bounds bounds
        {
            get
            {
                if (_vertices.Length == 0) return default;
                var box = new Bounds(_vertices[0], Vector3.zero);
                foreach (var vertex in _vertices) box.Encapsulate(vertex);
                return box;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        /// <summary>
        /// The submesh argument is ignored and all triangles replace the single list, unlike Unity,
        /// which keeps a separate list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0];
            triangles = new int[0];
            uv = new Vector2[0];
            colors = new Color[0];
            colors32 = new Color32[0];
            normals = new Vector3[0];
        }

        public void RecalculateNormals()
        {
            var result = new Vector3[_vertices.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = _vertices[triangles[i]], b = _vertices[triangles[i + 1]], c = _vertices[triangles[i + 2]];
                var normal = Vector3.Cross(b - a, c - a);
                for (var k = 0; k < 3; k++) result[triangles[i + k]] += normal;
            }
            for (var i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normals = result;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader with the name asked for, unlike Unity, which returns null for
        /// a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; set; }
        public Texture? mainTexture { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var value) ? value : Color.white;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture { get; } = WhiteTexture();

        private static Texture2D WhiteTexture()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (var i = 0; i < texture._pixels.Length; i++) texture._pixels[i] = new Color32(255, 255, 255, 255);
            return texture;
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture.name };
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material? sharedMaterial { get; set; }
        public Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public sealed class MeshRenderer : Renderer { }
}
