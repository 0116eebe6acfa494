// Stand-in for Unity's engine: cameras (real projection math, for picking), and the renderer,
// animation and audio, which are inert here: meshes, materials, renderers, lights, animators and
// audio sources hold their data, Graphics and Camera.Render draw nothing, audio plays nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum ColorSpace { Linear = 1 }
    public enum CursorMode { Auto }
    public enum AnimatorCullingMode { AlwaysAnimate }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new();
        public Camera() => all.Add(this);
        static bool Usable(Camera c) => c && c.enabled && c.gameObject.activeInHierarchy;
        // The enabled camera tagged MainCamera, else the first enabled camera that draws to the screen.
        public static Camera main => all.FirstOrDefault(c => Usable(c) && c.gameObject.tag == "MainCamera") ?? all.FirstOrDefault(c => Usable(c) && c.targetTexture == null);

        float? fixedAspect;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public Color backgroundColor { get; set; } = new(.19f, .3f, .47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect => new(0, 0, pixelWidth, pixelHeight);
        public float aspect { get => fixedAspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => fixedAspect = value; }
        // Unity's camera space looks down -z, hence the flip.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        public Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var eye = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(eye.x, eye.y, eye.z, 1);
            return new Vector3((clip.x / clip.w + 1) * .5f, (clip.y / clip.w + 1) * .5f, -eye.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Ray ViewportPointToRay(Vector3 p)
        {
            var inverse = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = p.x * 2 - 1, y = p.y * 2 - 1;
            var near = inverse.MultiplyPoint(new Vector3(x, y, -1));
            var far = inverse.MultiplyPoint(new Vector3(x, y, 1));
            return new Ray(near, far - near);
        }
        // The point at the given distance in front of the camera, along the view ray through p.
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            var ray = ViewportPointToRay(p); var view = worldToCameraMatrix;
            var near = -view.MultiplyPoint3x4(ray.origin).z;
            var step = -view.MultiplyVector(ray.direction).z;
            return ray.GetPoint((p.z - near) / step);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0));
        public void Render() { }
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> subMeshes = new() { Array.Empty<int>() };
        Vector3[] verts = Array.Empty<Vector3>();
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>()); if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); RecalculateBounds(); }
        }
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = (int[])triangles.Clone(); RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void Clear()
        {
            verts = normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); colors = Array.Empty<Color>();
            subMeshes.Clear(); subMeshes.Add(Array.Empty<int>()); bounds = default;
        }
        public void RecalculateBounds() => bounds = BoundsOf(verts, subMeshes.SelectMany(s => s));
        /// <summary>
        /// Unlike Unity, which works normals out from the triangles, this stub sets every normal to
        /// Vector3.up.
        /// </summary>
        public void RecalculateNormals() => normals = new Vector3[verts.Length].Select(_ => Vector3.up).ToArray();
        public SubMeshDescriptor GetSubMesh(int index)
        {
            return new SubMeshDescriptor { bounds = BoundsOf(verts, subMeshes[index]) };
        }
        static Bounds BoundsOf(Vector3[] v, IEnumerable<int> indices)
        {
            var used = indices.Where(i => i < v.Length).Select(i => v[i]).DefaultIfEmpty(v.Length > 0 ? v[0] : Vector3.zero).ToArray();
            var b = new Bounds(used[0], Vector3.zero);
            foreach (var p in used) b.Encapsulate(p);
            return b;
        }
        // Unity's built-in primitives, kept to their corners: enough for bounds.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var size = type switch { PrimitiveType.Cylinder or PrimitiveType.Capsule => new Vector3(1, 2, 1), PrimitiveType.Quad => new Vector3(1, 1, 0), PrimitiveType.Plane => new Vector3(10, 0, 10), _ => Vector3.one };
            var h = size * .5f;
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(corners);
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new(StringComparer.Ordinal);
        static readonly Dictionary<string, Shader> found = new(StringComparer.Ordinal);
        static readonly Dictionary<int, object> globals = new();
        /// <summary>
        /// An unknown name gives a new Shader here, kept and handed back on later calls; Unity
        /// gives null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) { if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        /// <summary>
        /// This is always true in this stub; Unity reports whether the shader can run on the
        /// current GPU.
        /// </summary>
        public bool isSupported => true;
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static void SetGlobalTexture(int id, Texture v) => globals[id] = v;
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) && v is float f ? f : 0;
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
    }

    // Named values shared by Material and MaterialPropertyBlock.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, object> values = new();
        internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetColor(string name, Color v) => values[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetFloat(string name, float v) => values[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetVector(string name, Vector4 v) => values[Shader.PropertyToID(name)] = v;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetTexture(string name, Texture v) => values[Shader.PropertyToID(name)] = v;
        public void SetTexture(int id, Texture v) => values[id] = v;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet sheet = new();
        public void Clear() => sheet.values.Clear();
        public void SetColor(string name, Color v) => sheet.SetColor(name, v);
        public void SetColor(int id, Color v) => sheet.SetColor(id, v);
        public void SetFloat(string name, float v) => sheet.SetFloat(name, v);
        public void SetFloat(int id, float v) => sheet.SetFloat(id, v);
        public void SetVector(string name, Vector4 v) => sheet.SetVector(name, v);
        public void SetVector(int id, Vector4 v) => sheet.SetVector(id, v);
        public void SetTexture(string name, Texture v) => sheet.SetTexture(name, v);
        public void SetTexture(int id, Texture v) => sheet.SetTexture(id, v);
        internal void CopyFrom(MaterialPropertyBlock other) { Clear(); foreach (var p in other.sheet.values) sheet.values[p.Key] = p.Value; }
    }

    public class Material : Object
    {
        readonly PropertySheet sheet = new();
        readonly HashSet<string> keywords = new(StringComparer.Ordinal);
        readonly Dictionary<string, string> tags = new(StringComparer.Ordinal);
        readonly HashSet<string> disabledPasses = new(StringComparer.Ordinal);
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue; enableInstancing = source.enableInstancing;
            foreach (var p in source.sheet.values) sheet.values[p.Key] = p.Value;
            keywords.UnionWith(source.keywords); disabledPasses.UnionWith(source.disabledPasses);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
        }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : (int)RenderQueue.Geometry; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color v) => sheet.SetColor(name, v);
        public void SetFloat(string name, float v) => sheet.SetFloat(name, v);
        public void SetVector(string name, Vector4 v) => sheet.SetVector(name, v);
        public void SetTexture(string name, Texture v) => sheet.SetTexture(name, v);
        public Color GetColor(string name) => sheet.GetColor(name);
        public float GetFloat(string name) => sheet.GetFloat(name);
        public Texture GetTexture(string name) => sheet.GetTexture(name);
        public Vector2 GetTextureOffset(string name) => sheet.GetVector(name + "_Offset");
        public Vector2 GetTextureScale(string name) => sheet.HasProperty(name + "_Scale") ? sheet.GetVector(name + "_Scale") : Vector2.one;
        public bool HasProperty(string name) => sheet.HasProperty(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void SetShaderPassEnabled(string pass, bool on) { if (on) disabledPasses.Remove(pass); else disabledPasses.Add(pass); }
        internal override Object Clone() => new Material(this);
    }

    public class Renderer : Component
    {
        Material[] materials = Array.Empty<Material>();
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block = null; else (block ??= new()).CopyFrom(properties); }
        /// <summary>
        /// The material index is ignored and the block applies to the whole renderer. In Unity it
        /// applies only to the material at that index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (block != null) dest.CopyFrom(block); else dest.Clear(); }
        internal virtual Bounds Local() => new(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Assignments are dropped, so this always reflects the mesh or sprite. Unity keeps an
        /// assigned local bounds.
        /// </summary>
        public Bounds localBounds { get => Local(); set { } }
        // The world box around the local one, as Unity's Renderer.bounds.
        public Bounds bounds
        {
            get
            {
                var local = Local(); var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds Local() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? base.Local();
    }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        internal override Bounds Local() => sprite != null ? sprite.bounds : base.Local();
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
    }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>(); }
    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => state != null && state == name;
    }
    // Holds the state it was told to play; no clip is evaluated.
    public sealed class Animator : Behaviour
    {
        AnimatorStateInfo current;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => runtimeAnimatorController != null && gameObject.activeInHierarchy;
        /// <summary>
        /// Unity's hash is fixed for a name. string.GetHashCode may differ between processes, so
        /// never store these ids.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null &&
            runtimeAnimatorController.animationClips.Any(c => c != null && StringToHash(c.name) == stateID);
        public void Play(string stateName, int layer = -1, float normalizedTime = 0) => current = new AnimatorStateInfo { state = stateName, normalizedTime = normalizedTime };
        /// <summary>
        /// The duration and offset are ignored and the state is switched at once, at time 0.
        /// IsInTransition below is therefore always false, where Unity reports the blend while it
        /// lasts.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0) => Play(stateName, layer, 0);
        public void Update(float deltaTime) { }
        public void Rebind() => current = default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
    }

    public sealed class AudioListener : Behaviour { }
    public sealed class AudioClip : Object { public float length { get; set; } }
    // Plays nothing; isPlaying follows the clip's length.
    public sealed class AudioSource : Behaviour
    {
        double startedAt = double.NaN;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => clip != null && !double.IsNaN(startedAt) && (loop || Time.unscaledTimeAsDouble - startedAt < clip.length / Math.Max(.01f, Math.Abs(pitch)));
        public void Play() => startedAt = Time.unscaledTimeAsDouble;
        public void Stop() => startedAt = double.NaN;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { material = mat; receiveShadows = true; shadowCastingMode = ShadowCastingMode.On; }
        public Material material { get; set; }
        public Camera camera { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Bounds worldBounds { get; set; }
    }
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1) { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static Light sun { get; set; }
    }
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// This is fixed to Linear here; in Unity it follows the project's color space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }
    public static class Cursor
    {
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Trilight = 1 }
    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
    }
    public static class OnDemandRendering { public static int renderFrameInterval { get; set; } = 1; }
    public class RenderPipelineAsset : ScriptableObject { }
    // No render pipeline runs here: currentRenderPipeline is null and requests are not supported.
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }
    public abstract class RenderPipeline
    {
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
    public sealed class SortingGroup : Behaviour
    {
        public bool sortAtRoot { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset { public float renderScale { get; set; } = 1; }
    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }
    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination { get; set; }
        }
    }
}
