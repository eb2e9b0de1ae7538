/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), which can't be had here. Plain
 * data holders with real math and no rendering: only the members that the mod, the other
 * stand-ins and the host call. A destroyed Object compares equal to null as in Unity, texture
 * pixels are arrays (bottom row first) and LoadImage decodes through StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Engine objects join a static live list when constructed, and Resources.FindObjectsOfTypeAll
    /// reads that list. Destroy flags an object and drops it from the list, and for a GameObject it
    /// also destroys its child objects and its components. The == operator and the bool conversion
    /// treat a flagged object as null. A GameObject keeps its components in order, with its
    /// Transform first, and Transform works out position and rotation through the parent chain on
    /// every read. Textures hold a bottom-row-first Color array that ReadPixels, Blit and LoadImage
    /// index directly, and a Material keeps the values set on it in a dictionary by property name.
    /// </summary>
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public class Object
    {
        // Every object not yet destroyed, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> live = new();
        private bool destroyed;
        public string name = "";

        public Object() => live.Add(this);

        /// <summary>
        /// Destruction is immediate here: the object, and for a GameObject its children and
        /// components, compare equal to null at once, whereas Unity's Destroy takes effect after
        /// the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null)
                return;
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray())
                    Destroy(child.gameObject);
                gameObject.transform.SetParent(null, false);
                foreach (var component in gameObject.components)
                    Destroy(component);
            }
            else if (obj is Component component && !component.gameObject.destroyed)
                component.gameObject.components.Remove(component);
        }

        private static bool IsNull(Object obj) => obj is null || obj.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the bare name, while Unity's Object.ToString adds the type in parentheses, as
        /// "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake is called here; OnEnable and Start, which Unity also calls on a MonoBehaviour
        /// added to an active GameObject, never run in this stub.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The name is copied when the component is added, so renaming the GameObject later
            // leaves its components' names unchanged; in Unity a component's name is its
            // GameObject's name.
            component.name = name;
            components.Add(component);
            // As in Unity, a MonoBehaviour's Awake runs as it is added.
            if (component is MonoBehaviour)
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, because objects have no active state here, so every matching
        /// component in the hierarchy is returned; in Unity, false skips inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public bool TryGetComponent<T>(out T component)
        {
            component = gameObject.GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.TryGetComponent(out T found))
                    return found;
            return default;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (oldPosition, oldRotation) = (position, rotation);
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
                SetPositionAndRotation(oldPosition, oldRotation);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parent == null ? point : parent.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);

        /// <summary>
        /// Any index other than 0 or 1 gives z here, where Unity throws IndexOutOfRangeException
        /// for indices outside 0 to 2.
        /// </summary>
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN components here because it divides by a magnitude of 0, while
        /// Unity returns Vector3.zero for a vector too short to normalize.
        /// </summary>
        public Vector3 normalized => this / magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        // Degrees; applied about z, then x, then y, as Unity does.
        public static Quaternion Euler(Vector3 euler)
        {
            static Quaternion About(Vector3 axis, float degrees)
            {
                var half = degrees * MathF.PI / 360f;
                return new Quaternion(axis.x * MathF.Sin(half), axis.y * MathF.Sin(half), axis.z * MathF.Sin(half), MathF.Cos(half));
            }
            return About(Vector3.up, euler.y) * About(Vector3.right, euler.x) * About(Vector3.forward, euler.z);
        }

        // The rotation whose z axis is forward and whose y axis leans to upwards.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward, or an upwards parallel to forward, yields NaN components here; Unity
            // returns the identity rotation for a zero forward.
            var z = forward.normalized;
            var x = Vector3.Cross(upwards, z).normalized;
            var y = Vector3.Cross(z, x);
            float trace = x.x + y.y + z.z, s;
            if (trace > 0)
            {
                s = MathF.Sqrt(trace + 1) * 2;
                return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4);
            }
            if (x.x > y.y && x.x > z.z)
            {
                s = MathF.Sqrt(1 + x.x - y.y - z.z) * 2;
                return new Quaternion(s / 4, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
            }
            if (y.y > z.z)
            {
                s = MathF.Sqrt(1 + y.y - x.x - z.z) * 2;
                return new Quaternion((y.x + x.y) / s, s / 4, (z.y + y.z) / s, (z.x - x.z) / s);
            }
            s = MathF.Sqrt(1 + z.z - x.x - y.y) * 2;
            return new Quaternion((z.x + x.z) / s, (z.y + y.z) / s, s / 4, (x.y - y.x) / s);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2;
        public Vector3 max => center + size / 2;

        public void Encapsulate(Vector3 point)
        {
            var (newMin, newMax) = (Vector3.Min(min, point), Vector3.Max(max, point));
            center = (newMin + newMax) / 2;
            size = newMax - newMin;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);

        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color a, Color b) => new(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator +(Color a, Color b) => new(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color Lerp(Color a, Color b, float t) => a + (new Color(b.r - a.r, b.g - a.g, b.b - a.b, b.a - a.a) * Math.Clamp(t, 0f, 1f));

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            var max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b));
            var delta = max - Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            V = max;
            S = max > 0 ? delta / max : 0;
            if (delta <= 0)
                H = 0;
            else if (max == rgb.r)
                H = ((rgb.g - rgb.b) / delta + 6) % 6 / 6;
            else if (max == rgb.g)
                H = ((rgb.b - rgb.r) / delta + 2) / 6;
            else
                H = ((rgb.r - rgb.g) / delta + 4) / 6;
        }

        public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);

        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            var sector = (H - MathF.Floor(H)) * 6;
            var i = (int)sector % 6;
            var f = sector - MathF.Floor(sector);
            float p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            var c = i switch { 0 => new Color(V, t, p), 1 => new Color(q, V, p), 2 => new Color(p, V, t), 3 => new Color(p, q, V), 4 => new Color(t, p, V), _ => new Color(V, p, q) };
            return hdr ? c : new Color(Math.Clamp(c.r, 0, 1), Math.Clamp(c.g, 0, 1), Math.Clamp(c.b, 0, 1));
        }

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// An empty array throws InvalidOperationException from LINQ's Max here, while Unity's
        /// Mathf.Max returns 0 when given no values.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum KeyCode { None, F9 }

    public class Texture : Object
    {
        // The pixels, row by row from the bottom.
        internal Color[] pixels;
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;

        internal void Resize(int width, int height)
        {
            (this.width, this.height) = (width, height);
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public bool isDataSRGB { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            isDataSRGB = !linear;
        }

        public static Texture2D whiteTexture { get; } = MakeWhite();

        private static Texture2D MakeWhite()
        {
            var white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
            Array.Fill(white.pixels, Color.white);
            return white;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// The body is empty: pixel writes already land in the array and nothing is uploaded, so
        /// leaving out Apply changes nothing here, unlike Unity, where the GPU copy keeps the old
        /// pixels until Apply.
        /// </summary>
        public void Apply() { }

        // Copies a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var row = 0; row < (int)source.height; row++)
                for (var column = 0; column < (int)source.width; column++)
                    pixels[(destY + row) * width + destX + column] = from.pixels[((int)source.y + row) * from.width + (int)source.x + column];
        }

        // Decodes a PNG or JPG into this texture, resizing it; false when the data isn't an image.
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (var i = 0; i < pixels.Length; i++)
            {
                // The decoder's rows start at the top, Unity's at the bottom.
                var from = ((height - 1 - i / width) * width + i % width) * 4;
                pixels[i] = new Color(image.Data[from] / 255f, image.Data[from + 1] / 255f, image.Data[from + 2] / 255f, image.Data[from + 3] / 255f);
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        /// <summary>
        /// Makes a new texture on every call and ignores the depth buffer, format and color-space
        /// arguments, where Unity reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture();
            texture.Resize(width, height);
            return texture;
        }

        /// <summary>
        /// Destroys the texture at once instead of handing it back to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, nearest pixel where the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The copy ignores filterMode, wrapMode and any color-space conversion, where Unity
            // samples the source through its filter settings.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new()
        {
            texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit,
        };
    }

    public class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] properties;

        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
        internal bool Has(string property) => properties.Any(p => p.name == property);
    }

    public class Material : Object
    {
        // A value per property of the shader that has been set (textures' scale and offset under
        // the name plus _ST and _Offset).
        private readonly Dictionary<string, object> values;
        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string name) => shader.Has(name);
        /// <summary>
        /// A property that was never set reads as transparent black here (and GetFloat as 0), where
        /// Unity returns the shader's default value.
        /// </summary>
        public Color GetColor(string name) => values.TryGetValue(name, out var value) ? (Color)value : default;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_Offset"] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var value) ? (float)value : 0f;
        public void SetFloat(string name, float value) => values[name] = value;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Bounds bounds;
        private readonly List<int[]> subMeshes = new();

        public int subMeshCount
        {
            get => subMeshes.Count;
            // Setting the count clears every submesh's triangles here; Unity keeps the existing
            // submeshes and only adds empty ones or drops those past the new count.
            set { subMeshes.Clear(); subMeshes.AddRange(Enumerable.Repeat(Array.Empty<int>(), value)); }
        }

        public int[] GetTriangles(int submesh) => subMeshes[submesh];

        // As in Unity, setting the triangles recalculates the bounds from the vertices.
        public void SetTriangles(int[] triangles, int submesh)
        {
            subMeshes[submesh] = triangles;
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var vertex in vertices)
                bounds.Encapsulate(vertex);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private bool ownMaterial;
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = Array.Empty<Material>();

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (!ownMaterial && sharedMaterial != null)
                {
                    var copy = (Material[])sharedMaterials.Clone();
                    copy[0] = new Material(copy[0]) { name = copy[0].name + " (Instance)" };
                    sharedMaterials = copy;
                    ownMaterial = true;
                }
                return sharedMaterial;
            }
        }

        // World-space box around the mesh's bounds; an empty box at the position without a mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
                var result = new Bounds(transform.position, Vector3.zero);
                if (mesh == null)
                    return result;
                var (min, max) = (mesh.bounds.min, mesh.bounds.max);
                result = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (var i = 1; i < 8; i++)
                    result.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial;
    }

    public class Light : Component
    {
        public Color color = Color.white;
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientMode mode;
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        // Unity's modules are handles onto the particle system; here they are its own objects, so
        // a write through a copied handle still reaches it.
        public MainModule main { get; } = new();
        public ColorModule colorOverLifetime { get; } = new();
        public ColorModule colorBySpeed { get; } = new();
        public TrailModule trails { get; } = new();

        public class MainModule { public MinMaxGradient startColor; }
        public class ColorModule { public bool enabled; public MinMaxGradient color; }
        public class TrailModule { public bool enabled; public MinMaxGradient colorOverLifetime; }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public static class Input
    {
        // The keys that went down this frame; the host fills and clears it.
        public static readonly HashSet<KeyCode> keysDown = new();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }
}
