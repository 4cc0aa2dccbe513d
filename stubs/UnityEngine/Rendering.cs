// Stand-in for Unity's rendering objects: meshes, renderers, materials, shaders, textures, sprites, cameras,
// lights and animators hold their data; nothing is drawn. A screenshot or EncodeToPNG writes a blank PNG of the right size.
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        readonly List<int[]> subs = new() { Array.Empty<int>() };
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(Array.Empty<int>()); if (value >= 1 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); } }
        public int[] triangles { get { var l = new List<int>(); foreach (var s in subs) l.AddRange(s); return l.ToArray(); } set { subs.Clear(); subs.Add(value ?? Array.Empty<int>()); } }
        public bool isReadable => true;
        // Blend shapes: name and per-vertex position deltas of the (single) frame.
        public readonly List<(string name, Vector3[] deltas)> blendShapes = new();
        public int blendShapeCount => blendShapes.Count;
        public int GetBlendShapeIndex(string n) => blendShapes.FindIndex(b => b.name == n);
        public string GetBlendShapeName(int i) => blendShapes[i].name;
        /// <summary>
        /// Always reports one frame per shape. AddBlendShapeFrame ignores the weight, normal and
        /// tangent deltas, and it always appends a new shape. Unity instead adds a further frame
        /// when the name already exists.
        /// </summary>
        public int GetBlendShapeFrameCount(int i) => 1;
        public void AddBlendShapeFrame(string n, float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt) => blendShapes.Add((n, dv));
        public void ClearBlendShapes() => blendShapes.Clear();
        public int[] GetTriangles(int s) => subs[s];
        public int[] GetIndices(int s) => subs[s];
        public void SetTriangles(int[] t, int s, bool calculateBounds = true) { subMeshCount = Math.Max(subMeshCount, s + 1); subs[s] = t; }
        public void SetTriangles(List<int> t, int s, bool calculateBounds = true) => SetTriangles(t.ToArray(), s, calculateBounds);
        /// <summary>
        /// The topology argument is dropped, so the indices are stored as a triangle list. Unity
        /// keeps the topology of each submesh.
        /// </summary>
        public void SetIndices(int[] t, MeshTopology topo, int s, bool calculateBounds = true) => SetTriangles(t, s);
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] v) { vertices = (Vector3[])v.Clone(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is stored; calls for any other UV channel do nothing. Unity fills the
        /// requested channel.
        /// </summary>
        public void SetUVs(int ch, List<Vector2> u) { if (ch == 0) uv = u.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void GetVertices(List<Vector3> l) { l.Clear(); l.AddRange(vertices); }
        public void GetNormals(List<Vector3> l) { l.Clear(); l.AddRange(normals); }
        /// <summary>
        /// Colors, tangents and bindposes survive Clear here. Unity's Clear removes all vertex
        /// data.
        /// </summary>
        public void Clear() { vertices = Array.Empty<Vector3>(); normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); triangles = null; bounds = default; blendShapes.Clear(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length]; var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        /// <summary>
        /// Empty: tangents keep whatever was last assigned. Unity computes them from the normals
        /// and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }

        // Unity's built-in primitive meshes, in their standard sizes (cube 1, sphere d 1, capsule 1x2, cylinder 1x2, plane 10, quad 1).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 u, Vector3 w)
            {
                int i = v.Count; v.Add(c - u - w); v.Add(c - u + w); v.Add(c + u + w); v.Add(c + u - w);
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            void Round(float r, float halfStraight, float yScale, bool caps)
            {
                const int seg = 12, rings = 8;
                for (int j = 0; j <= rings; j++)
                {
                    float a = MathF.PI * j / rings - MathF.PI / 2, y = MathF.Sin(a) * r * yScale, rr = MathF.Cos(a) * r;
                    if (!caps) { y = j < rings / 2 ? -r : r; rr = r; }
                    y += MathF.Sign(y) * halfStraight;
                    for (int k = 0; k <= seg; k++) { float b = 2 * MathF.PI * k / seg; v.Add(new Vector3(MathF.Cos(b) * rr, y, MathF.Sin(b) * rr)); }
                }
                for (int j = 0; j < rings; j++)
                    for (int k = 0; k < seg; k++)
                    {
                        int a0 = j * (seg + 1) + k, a1 = a0 + seg + 1;
                        t.AddRange(new[] { a0, a1, a0 + 1, a0 + 1, a1, a1 + 1 });
                    }
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int ax = 0; ax < 3; ax++)
                        for (int s = -1; s <= 1; s += 2)
                        {
                            var n = Vector3.zero; n[ax] = s * 0.5f; var u = Vector3.zero; u[(ax + 1) % 3] = 0.5f; var w = Vector3.zero; w[(ax + 2) % 3] = 0.5f * s;
                            Quad(n, u, w);
                        }
                    break;
                case PrimitiveType.Sphere: Round(0.5f, 0, 1, true); break;
                case PrimitiveType.Capsule: Round(0.5f, 0.5f, 1, true); break;
                case PrimitiveType.Cylinder: Round(0.5f, 0.5f, 1, false); break;
                case PrimitiveType.Plane: Quad(Vector3.zero, new Vector3(5, 0, 0), new Vector3(0, 0, 5)); break;
                default: Quad(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0)); break;
            }
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals();
            return m;
        }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        Material[] mats = Array.Empty<Material>();
        bool instanced;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); instanced = false; } }
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < mats.Length; i++) if (mats[i]) { var m = new Material(mats[i]); m.name = mats[i].name + " (Instance)"; mats[i] = m; }
        }
        public MaterialPropertyBlock propertyBlock;
        public void SetPropertyBlock(MaterialPropertyBlock b) => propertyBlock = b;
        public void GetPropertyBlock(MaterialPropertyBlock b) { if (propertyBlock != null) b.CopyFrom(propertyBlock); }
        public virtual Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.zero);
        protected virtual Bounds LocalMeshBounds => localBounds;
        // World-space bounds of the local bounds through the transform.
        public Bounds bounds
        {
            get
            {
                var lb = LocalMeshBounds; var tr = transform; var b = new Bounds(tr.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(tr.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }
    }
    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> v = new();
        public bool isEmpty => v.Count == 0;
        public void Clear() => v.Clear();
        public void SetColor(string n, Color c) => v[n] = c;
        public void SetFloat(string n, float f) => v[n] = f;
        public void SetTexture(string n, Texture t) => v[n] = t;
        public void SetVector(string n, Vector4 x) => v[n] = x;
        public Color GetColor(string n) => v.TryGetValue(n, out var o) && o is Color c ? c : default;
        public float GetFloat(string n) => v.TryGetValue(n, out var o) && o is float f ? f : 0;
        internal void CopyFrom(MaterialPropertyBlock o) { v.Clear(); foreach (var kv in o.v) v[kv.Key] = kv.Value; }
    }
    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalMeshBounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
    }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        bool customBounds;
        Bounds lb;
        public override Bounds localBounds { get => customBounds ? lb : sharedMesh ? sharedMesh.bounds : default; set { lb = value; customBounds = true; } }
        protected override Bounds LocalMeshBounds => localBounds;
        readonly Dictionary<int, float> weights = new();
        public void SetBlendShapeWeight(int i, float w) => weights[i] = w;
        public float GetBlendShapeWeight(int i) => weights.TryGetValue(i, out var w) ? w : 0;
        // The mesh as posed: rest vertices plus weighted blend shapes, in the renderer's local space (scaled when asked).
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            var src = sharedMesh;
            if (!src) { mesh.Clear(); return; }
            var v = (Vector3[])src.vertices.Clone();
            foreach (var kv in weights)
                if (kv.Key >= 0 && kv.Key < src.blendShapes.Count && src.blendShapes[kv.Key].deltas is { } d)
                    for (int i = 0; i < v.Length && i < d.Length; i++) v[i] += d[i] * (kv.Value / 100f);
            if (useScale) { var s = transform.lossyScale; for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s); }
            mesh.vertices = v; mesh.normals = (Vector3[])src.normals.Clone(); mesh.uv = (Vector2[])src.uv.Clone();
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetTriangles(src.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }
    }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public class LineRenderer : Renderer
    {
        Vector3[] pts = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, Math.Max(0, value)); }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public void SetPosition(int i, Vector3 p) => pts[i] = p;
        public Vector3 GetPosition(int i) => pts[i];
        public void SetPositions(Vector3[] p) { positionCount = p.Length; Array.Copy(p, pts, p.Length); }
        public int GetPositions(Vector3[] p) { int n = Math.Min(p.Length, pts.Length); Array.Copy(pts, p, n); return n; }
        protected override Bounds LocalMeshBounds
        {
            get
            {
                if (pts.Length == 0) return default;
                var b = new Bounds(useWorldSpace ? transform.InverseTransformPoint(pts[0]) : pts[0], Vector3.zero);
                foreach (var p in pts) b.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(p) : p);
                return b;
            }
        }
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        /// <summary>
        /// Always 0, and Clear does nothing, because no trail points are ever recorded. Unity
        /// records positions as the transform moves.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        public int length => keys.Length;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => Linear(t0, v, t1, v);
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new(new Keyframe(t0, v0), new Keyframe(t1, v1)) { ease = true };
        bool ease;
        public int AddKey(float t, float v) { var l = new List<Keyframe>(keys) { new(t, v) }; l.Sort((a, b) => a.time.CompareTo(b.time)); keys = l.ToArray(); return l.FindIndex(k => k.time == t); }
        // Piecewise linear (smoothstepped for EaseInOut) between the keys; clamped at the ends.
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    float u = (t - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time);
                    if (ease) u = Mathf.SmoothStep(0, 1, u);
                    return Mathf.LerpUnclamped(keys[i - 1].value, keys[i].value, u);
                }
            return keys[^1].value;
        }
    }
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new(Color.white, 0), new(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new(1, 0), new(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = colorKeys.Length > 0 ? colorKeys[0].color : Color.white; float a = alphaKeys.Length > 0 ? alphaKeys[0].alpha : 1;
            for (int i = 1; i < colorKeys.Length; i++) if (t >= colorKeys[i - 1].time) c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t));
            for (int i = 1; i < alphaKeys.Length; i++) if (t >= alphaKeys[i - 1].time) a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t));
            c.a = a; return c;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new();
        readonly List<(string name, ShaderPropertyType type, Vector2 range)> props = new();
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;
        public int maximumLOD { get; set; } = -1;
        public bool isSupported => true;
        /// Every shader name is known; a shader keeps the properties its maker declared (AddProperty).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// The ID is the .NET string hash. Unity hands out its own unique ID for each name instead.
        /// </summary>
        public static int PropertyToID(string name) => name?.GetHashCode() ?? 0;
        public void AddProperty(string n, ShaderPropertyType t, float min = 0, float max = 1) { if (FindPropertyIndex(n) < 0) props.Add((n, t, new Vector2(min, max))); }
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        public Vector2 GetPropertyRangeLimits(int i) => props[i].range;
        public int FindPropertyIndex(string n) => props.FindIndex(p => p.name == n);
        public static void EnableKeyword(string k) { }
        public static void DisableKeyword(string k) { }
        public static void SetGlobalFloat(string n, float v) { }
        public static void SetGlobalColor(string n, Color v) { }
        public static void SetGlobalTexture(string n, Texture v) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        readonly Dictionary<string, string> tags = new();
        int queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.values) values[kv.Key] = kv.Value; keywords.UnionWith(m.keywords); }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : (int)RenderQueue.Geometry; set => queue = value; }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; } set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        // A property exists when the shader declares it or a value was set on this material.
        public bool HasProperty(string n) => values.ContainsKey(n) || (shader && shader.FindPropertyIndex(n) >= 0);
        /// <summary>
        /// Only names set on this material are checked. Properties the shader declares through
        /// AddProperty are not matched by ID, unlike the string overload above and unlike Unity.
        /// </summary>
        public bool HasProperty(int id) { foreach (var k in values.Keys) if (Shader.PropertyToID(k) == id) return true; return false; }
        T Get<T>(string n, T d) => values.TryGetValue(n, out var o) && o is T t ? t : d;
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var o) && o is Vector4 v ? (Color)v : Get(n, Color.white);
        public void SetFloat(string n, float f) => values[n] = f;
        public float GetFloat(string n) => values.TryGetValue(n, out var o) && o is int i ? i : Get(n, 0f);
        public void SetInt(string n, int i) => values[n] = (float)i;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInteger(string n, int i) => SetInt(n, i);
        public int GetInteger(string n) => GetInt(n);
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public Vector4 GetVector(string n) => values.TryGetValue(n, out var o) && o is Color c ? (Vector4)c : Get(n, Vector4.zero);
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTextureScale(string n, Vector2 s) => values[n + "_ST.s"] = s;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST.s", Vector2.one);
        public void SetTextureOffset(string n, Vector2 o) => values[n + "_ST.o"] = o;
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST.o", Vector2.zero);
        public string[] GetTexturePropertyNames() { var l = new List<string>(); foreach (var kv in values) if (kv.Value is Texture) l.Add(kv.Key); return l.ToArray(); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
        /// <summary>
        /// Only override tags set on this material are searched. searchFallbacks and the shader's
        /// own tags are ignored, whereas Unity also reads tags from the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string def = "") => tags.TryGetValue(tag, out var v) ? v : def;
        /// <summary>
        /// Ignores a and t and copies every value of b. Unity interpolates the colors and floats
        /// between a and b by t.
        /// </summary>
        public void Lerp(Material a, Material b, float t) { foreach (var kv in b.values) values[kv.Key] = kv.Value; }
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount => 1;
        public bool isReadable => true;
        public Vector2 texelSize => new(1f / Math.Max(1, width), 1f / Math.Max(1, height));
    }
    public class Texture2D : Texture
    {
        internal Color[] px;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored, and the texture always has one mip level.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Reinitialize(width, height); this.format = format; }
        public bool Reinitialize(int w, int h) { base.width = Math.Max(1, w); base.height = Math.Max(1, h); px = new Color[base.width * base.height]; return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(t.px, Color.white); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4) { name = "UnityBlack" }; Array.Fill(t.px, Color.black); return t; } }
        public static Texture2D normalTexture => new(4, 4) { name = "UnityNormalMap" };
        bool In(int x, int y) => x >= 0 && y >= 0 && x < width && y < height;
        public void SetPixel(int x, int y, Color c) { if (In(x, y)) px[y * width + x] = c; }
        public Color GetPixel(int x, int y) => In(x, y) ? px[y * width + x] : default;
        /// <summary>
        /// No filtering happens: the nearest pixel after wrapping is returned. Unity blends the
        /// four surrounding pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(Mathf.Repeat(u, 1) * width), (int)(Mathf.Repeat(v, 1) * height));
        public void SetPixels(Color[] c) => Array.Copy(c, px, Math.Min(c.Length, px.Length));
        public void SetPixels(int x, int y, int w, int h, Color[] c) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]); }
        public Color[] GetPixels() => (Color[])px.Clone();
        public void SetPixels32(Color32[] c) { for (int i = 0; i < c.Length && i < px.Length; i++) px[i] = c[i]; }
        public Color32[] GetPixels32() { var a = new Color32[px.Length]; for (int i = 0; i < a.Length; i++) a[i] = px[i]; return a; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        // Reads from the active render texture, which holds nothing drawn: the area becomes blank (black).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.black);
        }
        public byte[] EncodeToPNG() => Png.Encode(width, height, px);
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// Only the width and height are read from a PNG header, and the pixels are reset to
        /// transparent black rather than decoded. Data that is not PNG, such as a JPG that Unity
        /// would accept, returns false.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable) { if (!Png.Size(data, out int w, out int h)) return false; Reinitialize(w, h); return true; }
    }
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D t) => t.EncodeToPNG();
        public static bool LoadImage(this Texture2D t, byte[] data) => t.LoadImage(data);
        public static bool LoadImage(this Texture2D t, byte[] data, bool markNonReadable) => t.LoadImage(data, markNonReadable);
    }
    // Minimal PNG writer (8-bit RGBA, zlib via System.IO.Compression).
    internal static class Png
    {
        public static bool Size(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 24 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G') return false;
            w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19]; h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23]; return true;
        }
        public static byte[] Encode(int w, int h, Color[] px)
        {
            var raw = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { Color32 c = px[y * w + x]; z.WriteByte(c.r); z.WriteByte(c.g); z.WriteByte(c.b); z.WriteByte(c.a); }
                }
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13]; Be(hdr, 0, w); Be(hdr, 4, h); hdr[8] = 8; hdr[9] = 6;
            Chunk(o, "IHDR", hdr); Chunk(o, "IDAT", raw.ToArray()); Chunk(o, "IEND", Array.Empty<byte>());
            return o.ToArray();
        }
        static void Be(byte[] b, int i, int v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        static void Chunk(Stream o, string type, byte[] data)
        {
            var b = new byte[4]; Be(b, 0, data.Length); o.Write(b);
            var td = new byte[4 + data.Length]; for (int i = 0; i < 4; i++) td[i] = (byte)type[i]; data.CopyTo(td, 4);
            o.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (var x in td) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            Be(b, 0, (int)~crc); o.Write(b);
        }
    }
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        public static RenderTexture GetTemporary(int w, int h, int d = 0) => new(w, h, d);
        public static void ReleaseTemporary(RenderTexture t) { }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot * rect.size, pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static float dpi => 96f;
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }
    public static class ScreenCapture
    {
        /// Writes a blank PNG of the screen's size at the end of the frame.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize), w = Screen.width * s, h = Screen.height * s;
            Action write = null;
            write = () =>
            {
                Engine.EndOfFrame -= write;
                try { File.WriteAllBytes(filename, Png.Encode(w, h, new Color[w * h])); } catch (Exception e) { Debug.LogException(e); }
            };
            Engine.EndOfFrame += write;
        }
        public static Texture2D CaptureScreenshotAsTexture() => new(Screen.width, Screen.height);
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public static Camera main { get { foreach (var c in allCameras) if (c.CompareTag("MainCamera")) return c; return null; } }
        /// <summary>
        /// Returns the main camera at all times. Unity returns the camera currently rendering, and
        /// null outside rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras { get { var l = new List<Camera>(); foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled) l.Add(c); return l.ToArray(); } }
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Assigning the aspect has no effect; it always follows the pixel size. Unity lets scripts
        /// override it.
        /// </summary>
        public float aspect { get => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1; set { } }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        /// <summary>
        /// Empty: a targetTexture receives no image.
        /// </summary>
        public void Render() { }
        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; orthographic = o.orthographic;
            orthographicSize = o.orthographicSize; depth = o.depth; cullingMask = o.cullingMask; clearFlags = o.clearFlags;
            backgroundColor = o.backgroundColor; targetTexture = o.targetTexture; rect = o.rect;
            transform.SetPositionAndRotation(o.transform.position, o.transform.rotation);
        }
        // Pinhole projection through the camera's transform.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            // The orthographic flag, orthographicSize and the viewport rect are ignored here and
            // in ScreenPointToRay. Unity projects orthographic cameras in parallel and honours the
            // rect.
            var l = transform.InverseTransformPoint(p); float f = 0.5f * pixelHeight / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return l.z == 0 ? new Vector3(0, 0, 0) : new Vector3(pixelWidth / 2f + l.x / l.z * f, pixelHeight / 2f + l.y / l.z * f, l.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Ray ScreenPointToRay(Vector3 s)
        {
            float f = 0.5f * pixelHeight / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return new Ray(transform.position, transform.TransformDirection(new Vector3(s.x - pixelWidth / 2f, s.y - pixelHeight / 2f, f)));
        }
        public Ray ViewportPointToRay(Vector3 v) => ScreenPointToRay(new Vector3(v.x * pixelWidth, v.y * pixelHeight, 0));
        public Vector3 ViewportToWorldPoint(Vector3 v) => ViewportPointToRay(v).GetPoint(v.z);
        /// <summary>
        /// The z value is used as distance along the ray. Unity treats z as depth along the
        /// camera's forward axis, so points off the screen centre come out at a different position.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 s) => ScreenPointToRay(s).GetPoint(s.z);
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }
}
