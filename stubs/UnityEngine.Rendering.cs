// Stand-in for Unity's rendering types of UnityEngine.CoreModule (renderers, meshes, materials, textures, cameras, lights) and UnityEngine.Rendering, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16, UInt32 }

    // Records what it is asked to draw; nothing is drawn.
    public partial class CommandBuffer : IDisposable {
        public string name { get; set; } = "";
        public readonly List<(Renderer Renderer, Material Material, int Submesh, int Pass)> DrawnRenderers = new();
        public int sizeInBytes => DrawnRenderers.Count * 16;
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => DrawnRenderers.Add((renderer, material, submeshIndex, shaderPass));
        public void Clear() => DrawnRenderers.Clear();
        public void Release() => Clear();
        public void Dispose() => Clear();
    }
}

namespace UnityEngine {
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    // A shader is only a name plus the properties, defaults and passes the plug-in reads from it.
    public partial class Shader : Object {
        private static readonly Dictionary<string, int> ids = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Shader> found = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, object> defaults = new(StringComparer.Ordinal);
        internal readonly List<string> passes = new();
        internal string mainColor = "_Color", mainTex = "_MainTex";
        internal bool known;
        /// <summary>
        /// Every shader reports 2000 here because Describe never sets it. Unity reads the queue
        /// from the shader's Queue tag, so a transparent shader there reports 3000.
        /// </summary>
        public int renderQueue { get; internal set; } = 2000;
        /// <summary>
        /// This is always true here, whereas Unity answers for the graphics hardware the game runs
        /// on.
        /// </summary>
        public bool isSupported => true;
        public int passCount => passes.Count;

        public static int PropertyToID(string name) {
            lock (ids) {
                if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = ids.Count + 1;
                return id;
            }
        }
        internal static string NameOfID(int id) { lock (ids) return ids.FirstOrDefault(p => p.Value == id).Key; }

        // Any name gives a shader (the game ships all four the plug-in asks for); one object per name.
        public static Shader Find(string name) {
            if (string.IsNullOrEmpty(name)) return null;
            lock (found) {
                if (found.TryGetValue(name, out var s) && s) return s;
                found[name] = s = new Shader { name = name };
                s.Describe();
                return s;
            }
        }

        private void Describe() {
            var white = Color.white; var black = new Color(0f, 0f, 0f, 1f);
            switch (name) {
                case "HDRP/Lit":
                    known = true; mainColor = "_BaseColor"; mainTex = "_BaseColorMap";
                    Declare(("_BaseColor", white), ("_BaseColorMap", null), ("_Color", white), ("_MainTex", null), ("_Metallic", 0f), ("_Smoothness", .5f),
                        ("_MetallicRemapMin", 0f), ("_MetallicRemapMax", 1f), ("_SmoothnessRemapMin", 0f), ("_SmoothnessRemapMax", 1f), ("_MaskMap", null),
                        ("_NormalMap", null), ("_NormalScale", 1f), ("_EmissiveColor", black), ("_EmissiveColorMap", null), ("_SurfaceType", 0f),
                        ("_ZWrite", 1f), ("_ZTestDepthEqualForOpaque", 3f), ("_ZTestTransparent", 4f), ("_AlphaCutoff", .5f), ("_AlphaCutoffEnable", 0f),
                        ("_CullMode", 2f), ("_DoubleSidedEnable", 0f));
                    passes.AddRange(new[] { "ShadowCaster", "META", "SceneSelectionPass", "DepthOnly", "GBuffer", "MotionVectors", "Forward", "TransparentDepthPrepass", "TransparentBackface", "TransparentDepthPostpass" });
                    break;
                case "HDRP/Unlit":
                    known = true; mainColor = "_UnlitColor"; mainTex = "_UnlitColorMap";
                    Declare(("_UnlitColor", white), ("_UnlitColorMap", null), ("_Color", white), ("_MainTex", null), ("_EmissiveColor", black), ("_EmissiveColorMap", null),
                        ("_SurfaceType", 0f), ("_ZWrite", 1f), ("_ZTestDepthEqualForOpaque", 4f), ("_ZTestTransparent", 4f), ("_AlphaCutoff", .5f),
                        ("_AlphaCutoffEnable", 0f), ("_CullMode", 2f), ("_DoubleSidedEnable", 0f));
                    passes.AddRange(new[] { "SceneSelectionPass", "DepthForwardOnly", "MotionVectors", "ForwardOnly", "ShadowCaster", "META" });
                    break;
                case "Standard":
                    known = true;
                    Declare(("_Color", white), ("_MainTex", null), ("_Metallic", 0f), ("_Glossiness", .5f), ("_BumpMap", null), ("_BumpScale", 1f),
                        ("_EmissionColor", black), ("_EmissionMap", null), ("_Cutoff", .5f), ("_Mode", 0f));
                    passes.AddRange(new[] { "FORWARD", "FORWARD_DELTA", "SHADOWCASTER", "DEFERRED", "META" });
                    break;
                case "Unlit/Texture":
                    known = true;
                    Declare(("_MainTex", null));
                    passes.Add("");
                    break;
                default:
                    passes.Add("");
                    break;
            }
        }

        private void Declare(params (string Name, object Value)[] props) { foreach (var p in props) defaults[p.Name] = p.Value; }
        internal bool Declares(string property) => defaults.ContainsKey(property);
    }

    // Values live in dictionaries keyed by property id, so a Get returns what a Set stored.
    public partial class Material : Object {
        // The dictionaries know their owner, so a member-wise copy (Instantiate) takes its own on first use.
        private sealed class State {
            internal Material owner;
            internal readonly Dictionary<int, Color> colors = new();
            internal readonly Dictionary<int, float> floats = new();
            internal readonly Dictionary<int, Texture> textures = new();
            internal readonly HashSet<string> keywords = new(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> tags = new(StringComparer.Ordinal);
            internal readonly HashSet<string> disabledPasses = new(StringComparer.Ordinal);
            internal State Copy(Material to) {
                var c = new State { owner = to };
                foreach (var p in colors) c.colors[p.Key] = p.Value;
                foreach (var p in floats) c.floats[p.Key] = p.Value;
                foreach (var p in textures) c.textures[p.Key] = p.Value;
                foreach (var p in tags) c.tags[p.Key] = p.Value;
                c.keywords.UnionWith(keywords); c.disabledPasses.UnionWith(disabledPasses);
                return c;
            }
        }
        private State state;
        private State S { get { if (state == null) state = new State { owner = this }; else if (!ReferenceEquals(state.owner, this)) state = state.Copy(this); return state; } }
        internal Dictionary<int, Color> colors => S.colors;
        internal Dictionary<int, float> floats => S.floats;
        internal Dictionary<int, Texture> textures => S.textures;
        internal HashSet<string> keywords => S.keywords;
        internal Dictionary<string, string> tags => S.tags;
        internal HashSet<string> disabledPasses => S.disabledPasses;
        internal Renderer instanceOwner;
        private int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; queue = source.queue; hideFlags = source.hideFlags;
            state = source.S.Copy(this);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor(shader ? shader.mainColor : "_Color"); set => SetColor(shader ? shader.mainColor : "_Color", value); }
        public Texture mainTexture { get => GetTexture(shader ? shader.mainTex : "_MainTex"); set => SetTexture(shader ? shader.mainTex : "_MainTex", value); }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }
        public int passCount => shader ? shader.passCount : 0;

        /// <summary>
        /// For a shader outside the four described ones, this only tells whether a value was ever
        /// stored. HasProperty("_Foo") is false, then turns true after SetFloat("_Foo", 1f). Unity
        /// answers from the shader's declared properties alone, so setting a value never changes
        /// its answer.
        /// </summary>
        public bool HasProperty(string name) => shader && shader.known ? shader.Declares(name) : Stored(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOfID(nameID) ?? "");
        private bool Stored(int id) => colors.ContainsKey(id) || floats.ContainsKey(id) || textures.ContainsKey(id);
        private object Default(int id) {
            string n = Shader.NameOfID(id);
            return n != null && shader && shader.defaults.TryGetValue(n, out var v) ? v : null;
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : Default(nameID) is Color d ? d : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var f) ? f : Default(nameID) is float d ? d : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        /// <summary>
        /// searchFallbacks is ignored and only override tags are read. Unity also returns the
        /// shader's own SubShader tags, such as RenderType, when no override is set. Here such a
        /// tag gives defaultValue.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);
        public int FindPass(string passName) => shader ? shader.passes.FindIndex(p => string.Equals(p, passName, StringComparison.OrdinalIgnoreCase)) : -1;
        public void CopyPropertiesFromMaterial(Material mat) {
            foreach (var p in mat.colors) colors[p.Key] = p.Value;
            foreach (var p in mat.floats) floats[p.Key] = p.Value;
            foreach (var p in mat.textures) textures[p.Key] = p.Value;
            keywords.Clear(); keywords.UnionWith(mat.keywords);
        }
    }

    public sealed partial class MaterialPropertyBlock {
        internal readonly Dictionary<int, Color> colors = new();
        internal readonly Dictionary<int, float> floats = new();
        internal readonly Dictionary<int, Texture> textures = new();
        public bool isEmpty => colors.Count == 0 && floats.Count == 0 && textures.Count == 0;
        public void Clear() { colors.Clear(); floats.Clear(); textures.Clear(); }
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var f) ? f : 0f;
        public void SetTexture(string name, Texture value) => textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(Shader.PropertyToID(name), out var t) ? t : null;
        internal void CopyFrom(MaterialPropertyBlock other) {
            Clear();
            if (other == null) return;
            foreach (var p in other.colors) colors[p.Key] = p.Value;
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
        }
    }

    public partial class Renderer : Component {
        private Material[] shared = new Material[0];
        // Property blocks know their owner, so a renderer cloned by Instantiate takes its own set on first use.
        private sealed class BlockSet { internal Renderer owner; internal readonly Dictionary<int, MaterialPropertyBlock> map = new(); }
        private BlockSet blockSet;
        private Dictionary<int, MaterialPropertyBlock> blocks {
            get {
                if (blockSet == null || !ReferenceEquals(blockSet.owner, this)) {
                    var b = new BlockSet { owner = this };
                    if (blockSet != null) foreach (var p in blockSet.map) b.map[p.Key] = p.Value;
                    blockSet = b;
                }
                return blockSet.map;
            }
        }
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        /// <summary>
        /// Unity reports isVisible true only when some camera rendered the renderer in the last
        /// frame. Here it depends only on enabled, forceRenderingOff and the object being active,
        /// so an enabled renderer behind every camera still counts as visible.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value == null ? new Material[0] : (Material[])value.Clone(); }
        // Reading material or materials gives this renderer its own copies, as Unity does.
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials {
            get { for (int i = 0; i < shared.Length; i++) Own(i); return (Material[])shared.Clone(); }
            set => sharedMaterials = value;
        }
        private Material Own(int i) {
            if (i >= shared.Length || shared[i] is null) return null;
            if (!ReferenceEquals(shared[i].instanceOwner, this)) {
                var copy = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                copy.instanceOwner = this;
                shared[i] = copy;
            }
            return shared[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
            if (properties == null || properties.isEmpty) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); blocks[materialIndex] = copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(blocks.TryGetValue(materialIndex, out var b) ? b : null);
        public bool HasPropertyBlock() => blocks.Count > 0;

        // Local-space box of what is drawn; the world box is that box carried through the transform.
        internal virtual Bounds LocalShape() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual bool WorldShape => false;
        public Bounds localBounds => LocalShape();
        public Bounds bounds {
            get {
                var local = LocalShape();
                if (WorldShape || transform == null) return local;
                return Carry(local, transform.localToWorldMatrix);
            }
        }
        internal static Bounds Carry(Bounds b, Matrix4x4 m) {
            Vector3 c = b.center, e = b.extents;
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++) {
                var p = m.MultiplyPoint3x4(new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z)));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * .5f, max - min);
        }
    }

    public partial class MeshRenderer : Renderer {
        internal override Bounds LocalShape() {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            return mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    // No skinning: the bind pose is what is "drawn".
    public partial class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalShape() => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// This copies the unskinned shared mesh, so the result never shows bone poses as Unity's
        /// bake does. With no mesh or no sharedMesh the target is left unchanged.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (mesh && sharedMesh) mesh.CopyFrom(sharedMesh); }
    }

    public partial class MeshFilter : Component {
        private Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
        // Reading mesh gives this filter its own copy of the shared mesh, as Unity does.
        public Mesh mesh {
            get {
                if (!shared || !ReferenceEquals(shared.instanceOwner, this)) {
                    var copy = new Mesh { instanceOwner = this };
                    if (shared) { copy.CopyFrom(shared); copy.name = shared.name + " Instance"; }
                    shared = copy;
                }
                return shared;
            }
            set => shared = value;
        }
    }

    public partial struct CombineInstance {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class Mesh : Object {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Vector2[] uvs = new Vector2[0];
        private Color[] cols = new Color[0];
        private List<int[]> subs = new List<int[]> { new int[0] };
        private Bounds box;
        internal MeshFilter instanceOwner;

        public Mesh() { name = ""; }
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => verts.Length;
        public Bounds bounds { get => box; set => box = value; }
        public int subMeshCount {
            get => subs.Count;
            set { value = Math.Max(0, value); while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); }
        }
        // Assigning vertices or triangles recalculates the bounds, as Unity does.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = value == null ? new Color[0] : (Color[])value.Clone(); }
        public int[] triangles {
            get => subs.SelectMany(s => s).ToArray();
            set { subs = new List<int[]> { Checked(value) }; RecalculateBounds(); }
        }

        private int[] Checked(IEnumerable<int> indices) {
            var a = indices == null ? new int[0] : indices.ToArray();
            if (a.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (int i in a) if (i < 0 || i >= verts.Length) throw new ArgumentException("Triangle index " + i + " is out of range for " + verts.Length + " vertices.");
            return a;
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices == null ? new Vector3[0] : inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => verts = inVertices == null ? new Vector3[0] : (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals == null ? new Vector3[0] : inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => norms = inNormals == null ? new Vector3[0] : (Vector3[])inNormals.Clone();
        /// <summary>
        /// Only channel 0 is kept. Unity stores UV channels 0 to 7, while here SetUVs(1, ...) is
        /// dropped without notice.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUVs) { if (channel == 0) uvs = inUVs == null ? new Vector2[0] : inUVs.ToArray(); }
        public void SetUVs(int channel, Vector2[] inUVs) { if (channel == 0) uvs = inUVs == null ? new Vector2[0] : (Vector2[])inUVs.Clone(); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => SetTriangles((IEnumerable<int>)triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles((IEnumerable<int>)triangles, submesh, calculateBounds);
        private void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds) {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Submesh index " + submesh + " is out of range.");
            subs[submesh] = Checked(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(verts); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(norms); }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout) {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; uvs = new Vector2[0]; cols = new Color[0];
            subs = new List<int[]> { new int[0] }; box = new Bounds(Vector3.zero, Vector3.zero);
        }
        public void MarkDynamic() { }
        /// <summary>
        /// This only marks the mesh unreadable. The arrays stay and every getter keeps returning
        /// them, while Unity frees the CPU copy and refuses reads of a non-readable mesh.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void RecalculateBounds() {
            if (verts.Length == 0) { box = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            box = new Bounds((min + max) * .5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals() {
            var sum = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3) {
                    Vector3 a = verts[s[i]], b = verts[s[i + 1]], c = verts[s[i + 2]];
                    var n = Vector3.Cross(b - a, c - a);
                    sum[s[i]] += n; sum[s[i + 1]] += n; sum[s[i + 2]] += n;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].sqrMagnitude > 0f ? sum[i].normalized : Vector3.up;
            norms = sum;
        }

        // Per-vertex tangents from the UV gradients of the triangles, w giving handedness.
        public void RecalculateTangents() {
            int n = verts.Length;
            var tan = new Vector3[n]; var bit = new Vector3[n];
            if (uvs.Length == n)
                foreach (var s in subs)
                    for (int i = 0; i + 2 < s.Length; i += 3) {
                        int i0 = s[i], i1 = s[i + 1], i2 = s[i + 2];
                        Vector3 e1 = verts[i1] - verts[i0], e2 = verts[i2] - verts[i0];
                        float du1 = uvs[i1].x - uvs[i0].x, dv1 = uvs[i1].y - uvs[i0].y, du2 = uvs[i2].x - uvs[i0].x, dv2 = uvs[i2].y - uvs[i0].y;
                        float det = du1 * dv2 - du2 * dv1;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        var t = (e1 * dv2 - e2 * dv1) * r; var b = (e2 * du1 - e1 * du2) * r;
                        tan[i0] += t; tan[i1] += t; tan[i2] += t; bit[i0] += b; bit[i1] += b; bit[i2] += b;
                    }
            tans = new Vector4[n];
            for (int i = 0; i < n; i++) {
                var nn = i < norms.Length ? norms[i] : Vector3.up;
                var t = tan[i] - nn * Vector3.Dot(nn, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(nn, Math.Abs(nn.y) < .99f ? Vector3.up : Vector3.right);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(nn, t), bit[i]) < 0f ? -1f : 1f;
                tans[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        /// <summary>
        /// Tangents and vertex colors come out empty and only UV channel 0 survives. Unity carries
        /// the inputs' tangents, colors and other UV channels into the combined mesh.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) {
            var v = new List<Vector3>(); var nm = new List<Vector3>(); var uv0 = new List<Vector2>(); var parts = new List<int[]>();
            bool allNormals = true, allUvs = true;
            foreach (var ci in combine ?? new CombineInstance[0]) {
                var m = ci.mesh;
                if (!m) continue;
                int start = v.Count;
                var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (var p in m.verts) v.Add(mat.MultiplyPoint3x4(p));
                if (m.norms.Length == m.verts.Length) foreach (var p in m.norms) nm.Add(NormalThrough(mat, p)); else allNormals = false;
                if (m.uvs.Length == m.verts.Length) uv0.AddRange(m.uvs); else allUvs = false;
                int sub = Math.Max(0, Math.Min(ci.subMeshIndex, m.subs.Count - 1));
                parts.Add(m.subs.Count == 0 ? new int[0] : m.subs[sub].Select(i => i + start).ToArray());
            }
            verts = v.ToArray();
            norms = allNormals ? nm.ToArray() : new Vector3[0];
            uvs = allUvs ? uv0.ToArray() : new Vector2[0];
            tans = new Vector4[0]; cols = new Color[0];
            subs = mergeSubMeshes ? new List<int[]> { parts.SelectMany(p => p).ToArray() } : parts;
            if (subs.Count == 0) subs.Add(new int[0]);
            if (verts.Length > 65535) indexFormat = IndexFormat.UInt32;
            RecalculateBounds();
        }

        // A normal goes through the inverse transpose of the matrix's 3x3 part (the cofactor matrix, up to scale).
        private static Vector3 NormalThrough(Matrix4x4 m, Vector3 n) {
            float c00 = m.m11 * m.m22 - m.m12 * m.m21, c01 = m.m12 * m.m20 - m.m10 * m.m22, c02 = m.m10 * m.m21 - m.m11 * m.m20;
            float c10 = m.m02 * m.m21 - m.m01 * m.m22, c11 = m.m00 * m.m22 - m.m02 * m.m20, c12 = m.m01 * m.m20 - m.m00 * m.m21;
            float c20 = m.m01 * m.m12 - m.m02 * m.m11, c21 = m.m02 * m.m10 - m.m00 * m.m12, c22 = m.m00 * m.m11 - m.m01 * m.m10;
            float det = m.m00 * c00 + m.m01 * c01 + m.m02 * c02;
            var r = new Vector3(c00 * n.x + c01 * n.y + c02 * n.z, c10 * n.x + c11 * n.y + c12 * n.z, c20 * n.x + c21 * n.y + c22 * n.z);
            if (det < 0f) r = r * -1f;
            return r.normalized;
        }

        internal void CopyFrom(Mesh other) {
            verts = (Vector3[])other.verts.Clone(); norms = (Vector3[])other.norms.Clone(); tans = (Vector4[])other.tans.Clone();
            uvs = (Vector2[])other.uvs.Clone(); cols = (Color[])other.cols.Clone();
            subs = other.subs.Select(s => (int[])s.Clone()).ToList(); box = other.box; indexFormat = other.indexFormat;
        }
    }

    public partial class Texture : Object {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;
        public virtual int mipmapCount => 1;
    }

    // Pixels are kept for real, bottom row first as in Unity; 8-bit formats keep 8-bit precision.
    public partial class Texture2D : Texture {
        private static Texture2D white;
        internal Color[] pixels;
        private bool readable = true;
        private bool mips;
        public TextureFormat format { get; private set; }
        public bool linear { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
            w = width; h = height; format = textureFormat; mips = mipChain; this.linear = linear; name = "";
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture {
            get {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        public override int width { get => w; set => throw new InvalidOperationException("Texture2D width is read-only."); }
        public override int height { get => h; set => throw new InvalidOperationException("Texture2D height is read-only."); }
        public override bool isReadable => readable;
        public override int mipmapCount => mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) : 1;

        private bool Bytes => format is TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.RGB24 or TextureFormat.BGRA32 or TextureFormat.Alpha8 or TextureFormat.R8 or TextureFormat.RG16;
        private Color Store(Color c) {
            // Formats outside the byte list keep all four channels at full float precision. These
            // include the half and float formats, RGB565, the 4444 formats and DXT. An RFloat
            // pixel set to (0.3, 0.7, 0.2, 0.5) reads back unchanged, where Unity keeps only red.
            // Unity also refuses SetPixels on compressed formats such as DXT1, which this stub
            // accepts.
            if (!Bytes) return c;
            static float q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
            return format switch {
                TextureFormat.RGB24 => new Color(q(c.r), q(c.g), q(c.b), 1f),
                TextureFormat.Alpha8 => new Color(1f, 1f, 1f, q(c.a)),
                TextureFormat.R8 => new Color(q(c.r), 0f, 0f, 1f),
                TextureFormat.RG16 => new Color(q(c.r), q(c.g), 0f, 1f),
                _ => new Color(q(c.r), q(c.g), q(c.b), q(c.a)),
            };
        }
        private void Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }

        public void SetPixel(int x, int y, Color color) { Readable(); if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = Store(color); }
        public Color GetPixel(int x, int y) {
            Readable();
            x = Wrap(x, w); y = Wrap(y, h);
            return pixels[y * w + x];
        }
        private int Wrap(int v, int size) => wrapMode == TextureWrapMode.Repeat ? ((v % size) + size) % size : Math.Clamp(v, 0, size - 1);
        public Color GetPixelBilinear(float u, float v) {
            float x = u * w - .5f, y = v * h - .5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        /// <summary>
        /// miplevel is ignored and level 0 is always written. Unity writes the named mip level,
        /// which here has no storage of its own.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) {
            Readable();
            if (colors == null || colors.Length < w * h) throw new ArgumentException("SetPixels needs " + (w * h) + " colors.");
            for (int i = 0; i < w * h; i++) pixels[i] = Store(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) {
            Readable();
            if (colors == null || colors.Length < blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("SetPixels block is out of range.");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) {
            Readable();
            if (colors == null || colors.Length < w * h) throw new ArgumentException("SetPixels32 needs " + (w * h) + " colors.");
            for (int i = 0; i < w * h; i++) pixels[i] = Store(new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f));
        }
        public Color32[] GetPixels32() {
            Readable();
            static byte b(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
            return pixels.Select(c => new Color32(b(c.r), b(c.g), b(c.b), b(c.a))).ToArray();
        }
        public void LoadRawTextureData(byte[] data) {
            // Formats not named here are read as four bytes per pixel in RGBA order, whereas Unity
            // decodes each format by its own layout. RGBAHalf, RFloat or RGB565 data is taken byte
            // by byte as colors, and RHalf data at two bytes a pixel is rejected as too short.
            int size = format switch { TextureFormat.RGB24 => 3, TextureFormat.Alpha8 or TextureFormat.R8 => 1, TextureFormat.RG16 => 2, TextureFormat.RGBAFloat => 16, _ => 4 };
            if (data == null || data.Length < w * h * size) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            if (format == TextureFormat.RGBAFloat) {
                for (int i = 0; i < w * h; i++) pixels[i] = new Color(BitConverter.ToSingle(data, i * 16), BitConverter.ToSingle(data, i * 16 + 4), BitConverter.ToSingle(data, i * 16 + 8), BitConverter.ToSingle(data, i * 16 + 12));
                return;
            }
            for (int i = 0; i < w * h; i++) {
                int o = i * size;
                pixels[i] = Store(format switch {
                    TextureFormat.RGB24 => new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, 1f),
                    TextureFormat.Alpha8 => new Color(1f, 1f, 1f, data[o] / 255f),
                    TextureFormat.R8 => new Color(data[o] / 255f, 0f, 0f, 1f),
                    TextureFormat.RG16 => new Color(data[o] / 255f, data[o + 1] / 255f, 0f, 1f),
                    TextureFormat.ARGB32 => new Color(data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f, data[o] / 255f),
                    TextureFormat.BGRA32 => new Color(data[o + 2] / 255f, data[o + 1] / 255f, data[o] / 255f, data[o + 3] / 255f),
                    _ => new Color(data[o] / 255f, data[o + 1] / 255f, data[o + 2] / 255f, data[o + 3] / 255f),
                });
            }
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only readability changes. Pixels written by SetPixel are already what GetPixel returns,
        /// and no mip levels are generated because none are stored.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) {
            Readable();
            w = width; h = height; this.format = format; mips = hasMipMap; pixels = new Color[width * height];
            return true;
        }
        internal void Replace(int width, int height, Color[] data, TextureFormat newFormat, bool nonReadable) {
            w = width; h = height; format = newFormat; pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(data[i]);
            readable = !nonReadable;
        }
    }

    public partial class RenderTexture : Texture {
        private static RenderTexture current;
        private bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) {
            w = width; h = height; this.depth = depth; this.format = format; name = "";
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public static RenderTexture active { get => current; set => current = value; }
        /// <summary>
        /// This only sets the created flag when both sizes are positive. No pixel storage exists,
        /// so nothing drawn into a RenderTexture can be read back.
        /// </summary>
        public bool Create() { created = w > 0 && h > 0; return created; }
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public sealed partial class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width * .5f - pivot.x) / pixelsPerUnit, (rect.height * .5f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        // pivot is given as a fraction of the rectangle and kept in pixels, as Unity reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit <= 0 ? 100f : pixelsPerUnit, name = texture.name };
        }
    }

    // Projections are computed from the transform, field of view and target size.
    public partial class Camera : Behaviour {
        private static readonly List<Camera> cameras = new();
        private float? fixedAspect;
        public Camera() { lock (cameras) cameras.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Vector2 lensShift { get; set; }
        public bool usePhysicalProperties { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        private static IEnumerable<Camera> Live() { lock (cameras) { cameras.RemoveAll(c => !c); return cameras.ToArray(); } }
        public static Camera main => Live().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => Live().Where(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public Rect pixelRect {
            get {
                float tw = targetTexture ? targetTexture.width : Screen.width, th = targetTexture ? targetTexture.height : Screen.height;
                float x0 = Mathf.Clamp01(rect.x), y0 = Mathf.Clamp01(rect.y), x1 = Mathf.Clamp01(rect.x + rect.width), y1 = Mathf.Clamp01(rect.y + rect.height);
                return new Rect(x0 * tw, y0 * th, (x1 - x0) * tw, (y1 - y0) * th);
            }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect {
            get => fixedAspect ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f);
            set => fixedAspect = value;
        }
        public void ResetAspect() => fixedAspect = null;
        public void ResetProjectionMatrix() { }
        public void ResetWorldToCameraMatrix() { }
        public void ResetCullingMatrix() { }
        /// <summary>
        /// Nothing is drawn. The call only makes this camera current while CustomPassVolume.RunFor
        /// is called for it, then restores the previous current camera even if that call throws.
        /// </summary>
        public void Render() {
            var previous = current;
            current = this;
            try { UnityEngine.Rendering.HighDefinition.CustomPassVolume.RunFor(this); } finally { current = previous; }
        }

        // Copies the settings and also the transform and layer, as Unity's CopyFrom does.
        public void CopyFrom(Camera other) {
            if (!other) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; eventMask = other.eventMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; rect = other.rect; lensShift = other.lensShift; usePhysicalProperties = other.usePhysicalProperties;
            useOcclusionCulling = other.useOcclusionCulling; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; fixedAspect = other.fixedAspect;
            if (transform != null && other.transform != null) { transform.position = other.transform.position; transform.rotation = other.transform.rotation; }
            if (gameObject != null && other.gameObject != null) gameObject.layer = other.gameObject.layer;
        }

        private float Tan => Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        /// <summary>
        /// The projection uses only field of view, aspect and orthographicSize, while Unity's
        /// projection matrix also takes in lensShift and physical camera settings. With fieldOfView
        /// 60 and aspect 1, Tan ≈ 0.577, so local (1, 0, 5) maps to x ≈ 0.5 + 0.5 / 2.887 ≈ 0.673.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position) {
            var l = ToLocal(position);
            if (orthographic) return new Vector3(.5f + l.x / (2f * orthographicSize * aspect), .5f + l.y / (2f * orthographicSize), l.z);
            float t = Tan;
            return new Vector3(.5f + .5f * l.x / (l.z * t * aspect), .5f + .5f * l.y / (l.z * t), l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) {
            var v = WorldToViewportPoint(position); var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position) {
            float z = position.z;
            if (orthographic) return ToWorld(new Vector3((2f * position.x - 1f) * orthographicSize * aspect, (2f * position.y - 1f) * orthographicSize, z));
            float t = Tan;
            return ToWorld(new Vector3((2f * position.x - 1f) * t * aspect * z, (2f * position.y - 1f) * t * z, z));
        }
        public Vector3 ScreenToViewportPoint(Vector3 position) {
            var r = pixelRect;
            return new Vector3(r.width > 0 ? (position.x - r.x) / r.width : 0f, r.height > 0 ? (position.y - r.y) / r.height : 0f, position.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position) {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 pos) {
            var origin = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            var direction = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
            return new Ray(origin, direction.normalized);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
    }

    public partial class Light : Behaviour {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
    }

    public partial class LineRenderer : Renderer {
        private readonly List<Vector3> points = new();
        public int positionCount {
            get => points.Count;
            set { value = Math.Max(0, value); if (value < points.Count) points.RemoveRange(value, points.Count - value); while (points.Count < value) points.Add(Vector3.zero); }
        }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int index, Vector3 position) {
            if (index < 0 || index >= points.Count) throw new IndexOutOfRangeException("LineRenderer.SetPosition index " + index + " is out of bounds (" + points.Count + ").");
            points[index] = position;
        }
        public Vector3 GetPosition(int index) {
            if (index < 0 || index >= points.Count) throw new IndexOutOfRangeException("LineRenderer.GetPosition index " + index + " is out of bounds (" + points.Count + ").");
            return points[index];
        }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, points.Count); i++) points[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Count); for (int i = 0; i < n; i++) positions[i] = points[i]; return n; }
        internal override bool WorldShape => useWorldSpace;
        internal override Bounds LocalShape() {
            if (points.Count == 0) return new Bounds(useWorldSpace || transform == null ? Vector3.zero : transform.position, Vector3.zero);
            Vector3 min = points[0], max = points[0];
            foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            float pad = Math.Max(startWidth, endWidth) * widthMultiplier;
            return new Bounds((min + max) * .5f, max - min + new Vector3(pad, pad, pad));
        }
    }

    public partial class TrailRenderer : Renderer {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = .1f;
        public bool autodestruct { get; set; }
        /// <summary>
        /// No trail is recorded here: positionCount is always 0 and Clear has nothing to clear.
        /// Unity adds a point whenever the object has moved minVertexDistance and drops points
        /// older than time seconds.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }

    public partial struct LOD {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers; }
    }

    // Kept as plain arrays so Instantiate maps each level's renderers to the copies.
    public partial class LODGroup : Component {
        private float[] heights = new float[0], fades = new float[0];
        private Renderer[][] levels = new Renderer[0][];
        public bool enabled { get; set; } = true;
        public int lodCount => levels.Length;
        public LOD[] GetLODs() => levels.Select((r, i) => new LOD(heights[i], r == null ? null : (Renderer[])r.Clone()) { fadeTransitionWidth = fades[i] }).ToArray();
        public void SetLODs(LOD[] scriptingLODs) {
            var l = scriptingLODs ?? new LOD[0];
            heights = l.Select(x => x.screenRelativeTransitionHeight).ToArray();
            fades = l.Select(x => x.fadeTransitionWidth).ToArray();
            levels = l.Select(x => x.renderers == null ? new Renderer[0] : (Renderer[])x.renderers.Clone()).ToArray();
        }
        /// <summary>
        /// This does nothing, and no level is ever chosen here. Unity draws only the level whose
        /// screenRelativeTransitionHeight matches the object's current screen height.
        /// </summary>
        public void RecalculateBounds() { }
    }

    // Builds the primitive the way Unity does: a mesh with its filter, a renderer with the default
    // material, and the matching collider.
    public partial class GameObject {
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new();
        private static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type) {
                case PrimitiveType.Cube: { var c = go.AddComponent<BoxCollider>(); c.center = Vector3.zero; c.size = Vector3.one; break; }
                case PrimitiveType.Sphere: { var c = go.AddComponent<SphereCollider>(); c.center = Vector3.zero; c.radius = .5f; break; }
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: { var c = go.AddComponent<CapsuleCollider>(); c.center = Vector3.zero; c.radius = .5f; c.height = 2f; c.direction = 1; break; }
                // Unity gives Plane and Quad a MeshCollider of their mesh. Here each gets a box of
                // zero thickness with the same footprint: 10 x 10 for the plane, 1 x 1 for the
                // quad.
                case PrimitiveType.Plane: { var c = go.AddComponent<BoxCollider>(); c.center = Vector3.zero; c.size = new Vector3(10f, 0f, 10f); break; }
                case PrimitiveType.Quad: { var c = go.AddComponent<BoxCollider>(); c.center = Vector3.zero; c.size = new Vector3(1f, 1f, 0f); break; }
            }
            return go;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type) {
            lock (primitiveMeshes) {
                if (primitiveMeshes.TryGetValue(type, out var m) && m) return m;
                var b = new PrimitiveBuilder();
                switch (type) {
                    case PrimitiveType.Cube: b.Box(); break;
                    case PrimitiveType.Sphere: b.Sphere(.5f, 0f, 24, 16); break;
                    case PrimitiveType.Capsule: b.Sphere(.5f, .5f, 24, 16); break;
                    case PrimitiveType.Cylinder: b.Cylinder(24); break;
                    case PrimitiveType.Plane: b.Grid(10f, 10); break;
                    case PrimitiveType.Quad: b.Quad(); break;
                }
                m = new Mesh { name = type.ToString() };
                m.vertices = b.V.ToArray(); m.normals = b.N.ToArray(); m.uv = b.U.ToArray(); m.triangles = b.T.ToArray();
                return primitiveMeshes[type] = m;
            }
        }

        // Unity's primitive sizes: unit cube, sphere of radius 0.5, capsule and cylinder 2 tall with radius 0.5,
        // a 10 x 10 plane facing up, a unit quad facing -z. Triangles wind clockwise seen from outside.
        private sealed class PrimitiveBuilder {
            public readonly List<Vector3> V = new(); public readonly List<Vector3> N = new(); public readonly List<Vector2> U = new(); public readonly List<int> T = new();
            private void Face(Vector3 c, Vector3 a, Vector3 b, Vector3 n) {
                int s = V.Count;
                V.Add(c - a - b); V.Add(c - a + b); V.Add(c + a + b); V.Add(c + a - b);
                for (int i = 0; i < 4; i++) N.Add(n);
                U.Add(new Vector2(0, 0)); U.Add(new Vector2(0, 1)); U.Add(new Vector2(1, 1)); U.Add(new Vector2(1, 0));
                Tri(s, s + 1, s + 2, n); Tri(s, s + 2, s + 3, n);
            }
            // Adds the triangle wound so its outside faces along n (clockwise seen from n).
            private void Tri(int a, int b, int c, Vector3 n) {
                if (Vector3.Cross(V[b] - V[a], V[c] - V[a]).sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), n) >= 0f) { T.Add(a); T.Add(b); T.Add(c); } else { T.Add(a); T.Add(c); T.Add(b); }
            }
            public void Box() {
                var h = .5f;
                Face(new Vector3(0, 0, h), new Vector3(-h, 0, 0), new Vector3(0, h, 0), Vector3.forward);
                Face(new Vector3(0, 0, -h), new Vector3(h, 0, 0), new Vector3(0, h, 0), Vector3.back);
                Face(new Vector3(h, 0, 0), new Vector3(0, 0, h), new Vector3(0, h, 0), Vector3.right);
                Face(new Vector3(-h, 0, 0), new Vector3(0, 0, -h), new Vector3(0, h, 0), Vector3.left);
                Face(new Vector3(0, h, 0), new Vector3(h, 0, 0), new Vector3(0, 0, h), Vector3.up);
                Face(new Vector3(0, -h, 0), new Vector3(h, 0, 0), new Vector3(0, 0, -h), Vector3.down);
            }
            public void Quad() => Face(Vector3.zero, new Vector3(.5f, 0, 0), new Vector3(0, .5f, 0), Vector3.back);
            public void Grid(float size, int cells) {
                int s = V.Count;
                for (int j = 0; j <= cells; j++) for (int i = 0; i <= cells; i++) {
                    V.Add(new Vector3(size * (.5f - i / (float)cells), 0, size * (.5f - j / (float)cells))); N.Add(Vector3.up); U.Add(new Vector2(i / (float)cells, j / (float)cells));
                }
                for (int j = 0; j < cells; j++) for (int i = 0; i < cells; i++) {
                    int a = s + j * (cells + 1) + i;
                    Tri(a, a + 1, a + cells + 2, Vector3.up); Tri(a, a + cells + 2, a + cells + 1, Vector3.up);
                }
            }
            // A sphere of radius r whose hemispheres are pulled apart by half, giving a capsule when half > 0.
            public void Sphere(float r, float half, int slices, int stacks) {
                var rings = new List<(float Phi, float Shift)>();
                for (int j = 0; j <= stacks / 2; j++) rings.Add((Mathf.PI * j / stacks, half));
                for (int j = half > 0f ? stacks / 2 : stacks / 2 + 1; j <= stacks; j++) rings.Add((Mathf.PI * j / stacks, -half));
                int s = V.Count;
                for (int k = 0; k < rings.Count; k++) {
                    float y = Mathf.Cos(rings[k].Phi), ring = Mathf.Sin(rings[k].Phi);
                    for (int i = 0; i <= slices; i++) {
                        float th = 2f * Mathf.PI * i / slices;
                        var n = new Vector3(ring * Mathf.Cos(th), y, ring * Mathf.Sin(th));
                        V.Add(n * r + new Vector3(0, rings[k].Shift, 0)); N.Add(n); U.Add(new Vector2(i / (float)slices, 1f - k / (float)(rings.Count - 1)));
                    }
                }
                for (int k = 0; k + 1 < rings.Count; k++) for (int i = 0; i < slices; i++) {
                    int a = s + k * (slices + 1) + i, b = a + slices + 1;
                    var outward = N[a] + N[a + 1] + N[b] + N[b + 1];
                    Tri(a, a + 1, b + 1, outward); Tri(a, b + 1, b, outward);
                }
            }
            public void Cylinder(int slices) {
                int s = V.Count;
                for (int i = 0; i <= slices; i++) {
                    float th = 2f * Mathf.PI * i / slices; var n = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
                    V.Add(n * .5f + Vector3.down); N.Add(n); U.Add(new Vector2(i / (float)slices, 0));
                    V.Add(n * .5f + Vector3.up); N.Add(n); U.Add(new Vector2(i / (float)slices, 1));
                }
                for (int i = 0; i < slices; i++) { int a = s + i * 2; Tri(a, a + 1, a + 3, N[a] + N[a + 2]); Tri(a, a + 3, a + 2, N[a] + N[a + 2]); }
                foreach (var cap in new[] { 1f, -1f }) {
                    var n = new Vector3(0, cap, 0); int c = V.Count;
                    V.Add(n); N.Add(n); U.Add(new Vector2(.5f, .5f));
                    for (int i = 0; i <= slices; i++) {
                        float th = 2f * Mathf.PI * i / slices;
                        V.Add(new Vector3(.5f * Mathf.Cos(th), cap, .5f * Mathf.Sin(th))); N.Add(n); U.Add(new Vector2(.5f + .5f * Mathf.Cos(th), .5f + .5f * Mathf.Sin(th)));
                    }
                    for (int i = 0; i < slices; i++) Tri(c, c + 1 + i, c + 2 + i, n);
                }
            }
        }
    }
}
