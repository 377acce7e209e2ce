/*
 * Stand-in for Unity's camera, renderers, meshes, textures, materials, command buffers and
 * physics raycasts (UnityEngine, UnityEngine.Rendering). Not a renderer: textures, materials and
 * command buffers keep their state and draw nothing. A CommandBuffer lists its recorded commands
 * as text until Clear, and Graphics.LastExecuted holds the list that ExecuteCommandBuffer ran
 * last. The camera's projection and the raycasts against BoxColliders do the real math.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>The engine invokes this before a camera renders; the host does it here.</summary>
        public static CameraCallback onPreRender;

        static readonly List<Camera> all = new List<Camera>();

        /// <summary>
        /// Every camera constructed is added to the list. Camera.main ignores tags here, unlike
        /// Unity, which returns the first enabled camera tagged MainCamera.
        /// </summary>
        public Camera() => all.Add(this);

        /// <summary>The first enabled camera that has not been destroyed.</summary>
        public static Camera main => all.Find(c => c != null && c.enabled);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => Screen.width / (float)Screen.height;

        /// <summary>World to camera space, where the camera looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(transform.rotation), Vector3.one)
            * Matrix4x4.Translate(-transform.position);

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;

        /// <summary>x and y from 0 to 1 across the view, z the depth in front of the camera (negative behind it).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -view.z);
        }

    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        internal static readonly List<BoxCollider> All = new List<BoxCollider>();

        public BoxCollider() => All.Add(this);

        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        /// <summary>True when the ray hits a box on a masked layer within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (BoxCollider box in BoxCollider.All)
            {
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy
                    || (layerMask & (1 << box.gameObject.layer)) == 0
                    || (box.isTrigger && triggers == QueryTriggerInteraction.Ignore)) continue;
                // Slab test in the box's own space, where it is axis-aligned.
                Transform t = box.transform;
                Quaternion back = Quaternion.Inverse(t.rotation);
                Vector3 scale = t.lossyScale;
                Vector3 o = back * (origin - t.position), d = back * direction;
                // The hit interval starts at 0, so a ray whose origin lies inside a box counts as
                // a hit. Unity's Raycast does not detect colliders that contain the origin. Only
                // BoxColliders are tested.
                float near = 0f, far = maxDistance;
                float[] os = { o.x / scale.x, o.y / scale.y, o.z / scale.z }, ds = { d.x / scale.x, d.y / scale.y, d.z / scale.z };
                float[] lo = { box.center.x - box.size.x / 2f, box.center.y - box.size.y / 2f, box.center.z - box.size.z / 2f };
                float[] hi = { box.center.x + box.size.x / 2f, box.center.y + box.size.y / 2f, box.center.z + box.size.z / 2f };
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(ds[axis]) < 1e-9f)
                    {
                        if (os[axis] < lo[axis] || os[axis] > hi[axis]) far = -1f;
                        continue;
                    }
                    float a = (lo[axis] - os[axis]) / ds[axis], b = (hi[axis] - os[axis]) / ds[axis];
                    near = Mathf.Max(near, Mathf.Min(a, b));
                    far = Mathf.Min(far, Mathf.Max(a, b));
                }
                if (near <= far) return true;
            }
            return false;
        }
    }

    /// <summary>Fixed layer numbers for the layer names the add-on asks for.</summary>
    public static class LayerMask
    {
        static readonly string[] names = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        static int NameToLayer(string layerName)
        {
            int index = Array.IndexOf(names, layerName);
            // Default gives 0 and an unknown name gives -1, which GetMask skips. The other names
            // give 9 to 13; for example piece, at index 3, gives 11. Unity reads these from the
            // project's layer settings.
            return index <= 0 ? index : index + 8;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
                if (NameToLayer(layerName) >= 0) mask |= 1 << NameToLayer(layerName);
            return mask;
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; }
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced. Unity sets the
        /// triangles of the given submesh.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();

        public void RecalculateBounds()
        {
            Bounds b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public void GetSharedMaterials(List<Material> result)
        {
            result.Clear();
            result.AddRange(sharedMaterials);
        }

        protected virtual Mesh BoundsMesh => null;

        /// <summary>The world box around the mesh's local bounds through this renderer's transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                Vector3 c = mesh != null ? mesh.bounds.center : Vector3.zero, e = mesh != null ? mesh.bounds.extents : Vector3.zero;
                Matrix4x4 m = localToWorldMatrix;
                Bounds result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    result.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((corner & 1) == 0 ? -e.x : e.x,
                        (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z)));
                return result;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public sealed class MeshRenderer : Renderer
    {
        protected override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    /// <summary>The stand-in players have a single level of detail, so a group holds no levels.</summary>
    public sealed class LODGroup : Component
    {
        public LOD[] GetLODs() => new LOD[0];
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        bool created;

        /// <summary>
        /// The depth and readWrite arguments are ignored.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        /// <summary>
        /// Create allocates nothing and only marks the texture as created. Unity allocates the
        /// texture on the GPU here.
        /// </summary>
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    /// <summary>Keeps the pixels it is given; a read-back from a render texture reads transparent pixels.</summary>
    public sealed class Texture2D : Texture
    {
        readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// An out-of-range coordinate throws here. Unity clamps or repeats it according to
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];

        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = default(Color32);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    /// <summary>Finds the two built-in shaders the add-on asks for, with their properties.</summary>
    public sealed class Shader : Object
    {
        internal string[] properties;

        public static Shader Find(string name)
        {
            switch (name)
            {
                case "Hidden/Internal-Colored":
                    return new Shader { name = name, properties = new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" } };
                case "Sprites/Default":
                    return new Shader { name = name, properties = new[] { "_MainTex", "_Color" } };
                default:
                    return null;
            }
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => values["_MainTex"] = value; }

        public bool HasProperty(string property) => Array.IndexOf(shader.properties, property) >= 0;
        public void SetColor(string property, Color value) => values[property] = value;
        /// <summary>
        /// A color that was never set reads as white here. Unity returns the shader's default
        /// value.
        /// </summary>
        public Color GetColor(string property) => values.TryGetValue(property, out object c) ? (Color)c : Color.white;
        public void SetInt(string property, int value) => values[property] = value;
    }

    public static class Graphics
    {
        /// <summary>The commands of the buffer that ExecuteCommandBuffer ran last.</summary>
        public static List<string> LastExecuted = new List<string>();

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => LastExecuted = new List<string>(buffer.Commands);
        /// <summary>
        /// This copies nothing, so the destination keeps whatever state it had.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class GL
    {
        /// <summary>The device keeps OpenGL's clip space, so the projection is returned as it is.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Always = 8 }

    /// <summary>Records each command as a line of text until Clear; once released it can't be used.</summary>
    public sealed class CommandBuffer
    {
        public readonly List<string> Commands = new List<string>();
        bool released;

        public string name { get; set; }

        public void Clear() => Usable().Clear();
        public void Release() { Commands.Clear(); released = true; }
        public void SetRenderTarget(RenderTexture rt) => Usable().Add("SetRenderTarget " + rt.name + " " + rt.width + "x" + rt.height);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Usable().Add("ClearRenderTarget " + backgroundColor);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Usable().Add("SetViewProjectionMatrices");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
            => Usable().Add("DrawMesh " + mesh.name + " " + material.name + " " + material.color);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
            => Usable().Add("DrawRenderer " + renderer.gameObject.name + " submesh " + submeshIndex + " " + material.color);

        List<string> Usable()
        {
            if (released) throw new NullReferenceException("CommandBuffer " + name + " was released");
            return Commands;
        }
    }
}
