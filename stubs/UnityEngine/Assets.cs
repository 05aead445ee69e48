// Stand-in for the Unity engine, which can't be had here: meshes, shaders, materials, textures and
// JSON, kept as data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
    }

    public sealed class Mesh : Object
    {
        private int[][] _triangles = new int[0][];

        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => _triangles.Length;
            set => Array.Resize(ref _triangles, value);
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel is ignored, so every channel overwrites uv; in Unity only channel 0 sets uv.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Indices are not checked against the vertex count and bounds are left as they were. Unity
        /// rejects out-of-range indices and, by default, recalculates bounds here.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => _triangles[submesh] = triangles.ToArray();
        public int[] GetTriangles(int submesh) => _triangles[submesh] ?? new int[0];

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds { center = (min + max) / 2f, size = max - min };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    /// <summary>
    /// Only the two built-in shaders that the plug-in asks for, each with its properties.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_MainTex", "_Color", "_Glossiness", "_Metallic" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" }
        };

        internal string[] Properties { get; private set; }

        public static Shader Find(string name) =>
            BuiltIn.TryGetValue(name, out var properties) ? new Shader { name = name, Properties = properties } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public Texture mainTexture => GetTexture("_MainTex");

        public bool HasProperty(string name) => shader != null && shader.Properties.Contains(name);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Color GetColor(string name) => Get<Color>(name);
        public float GetFloat(string name) => Get<float>(name);

        private T Get<T>(string name) => _values.TryGetValue(name, out var value) ? (T)value : default;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        // Nothing is drawn, so there is no graphics copy to upload the pixels to.
        public void Apply() { }

        /// <summary>
        /// Out-of-range coordinates index the array directly, so an x past the width reads from the
        /// next row; Unity clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * _width + x];
    }

    /// <summary>
    /// Public fields only, as in the engine, handed on to Newtonsoft.Json. Broken text throws.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new PublicFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj, bool prettyPrint) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        private class PublicFields : DefaultContractResolver
        {
            /// <summary>
            /// Private fields marked SerializeField, which Unity's JsonUtility writes too, are left
            /// out here.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();
        }
    }
}
