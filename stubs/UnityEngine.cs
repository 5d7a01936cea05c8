// Stand-in for the Unity engine that runs the game: objects and their lifetime, game objects with
// components and messages, scenes, renderers, materials and textures. Pixels live in plain arrays on
// the CPU, row 0 at the bottom, where the engine would keep them on the GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    public class Object {
        static int lastId;
        int instanceId = ++lastId; bool destroyed;
        public string name { get; set; }
        public int GetInstanceID() { return instanceId; }
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object x, Object y) { bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed; return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        /// <summary>
        /// Instantiate copies fields shallowly in this stub, so a cloned Material shares the
        /// original's texture and float dictionaries; Unity makes an independent copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { T copy = (T)original.MemberwiseClone(); copy.instanceId = ++lastId; copy.name = original.name + "(Clone)"; return copy; }
        /// <summary>
        /// Destroy acts at once in this stub, where Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.OnDestroyed(); }
        /// <summary>
        /// This stub accepts only a GameObject and throws on a component; Unity accepts a component
        /// and preserves its game object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { ((GameObject)target).scene = default(Scene); }
        internal virtual void OnDestroyed() { destroyed = true; }
    }

    public sealed class GameObject : Object {
        readonly List<Component> components = new List<Component>();
        internal Scene scene = SceneManager.GetActiveScene();
        public Transform transform { get; }
        bool active = true;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); SceneManager.objects.Add(this); }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType) {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            // A component copies its object's name once here; in Unity a component's name is
            // always its game object's.
            component.name = name; component.gameObject = this; components.Add(component);
            // Only Awake runs in this stub; Unity also calls OnEnable and, before the next frame,
            // Start.
            if (active) Wake(component);
            return component;
        }
        public T GetComponent<T>() where T : Component { foreach (Component component in components) if (component is T) return (T)component; return null; }
        /// <summary>
        /// Only this object's own flag counts in this stub, so children keep waking on their own.
        /// Unity keeps a child of an inactive parent asleep until the parent is active.
        /// </summary>
        public void SetActive(bool value) { active = value; if (value) foreach (Component component in components.ToArray()) Wake(component); }
        /// <summary>
        /// A message with no receiver is silently skipped here; Unity's default SendMessage logs an
        /// error.
        /// </summary>
        public void SendMessage(string methodName) { foreach (Component component in components.ToArray()) if (component is MonoBehaviour) ((MonoBehaviour)component).Call(methodName); }
        static void Wake(Component component) { MonoBehaviour behaviour = component as MonoBehaviour; if (behaviour != null && !behaviour.awake) { behaviour.awake = true; behaviour.Call("Awake"); } }
        internal void Remove(Component component) { components.Remove(component); }
        internal override void OnDestroyed() {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) Destroy(component);
            base.OnDestroyed(); SceneManager.objects.Remove(this);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        internal override void OnDestroyed() { base.OnDestroyed(); gameObject.Remove(this); }
    }

    public class MonoBehaviour : Component {
        internal bool awake;
        // Messages go through reflection, so a method that Harmony patched runs with its patches.
        internal void Call(string methodName) { MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); if (method != null) method.Invoke(this, null); }
        internal override void OnDestroyed() { if (awake) Call("OnDestroy"); base.OnDestroyed(); }
    }

    public sealed class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parent;
        public void SetParent(Transform newParent) { if (parent != null) parent.children.Remove(this); parent = newParent; if (newParent != null) newParent.children.Add(this); }
        public Transform Find(string n) {
            Transform found = this;
            foreach (string part in n.Split('/')) { found = found.children.Find(delegate(Transform child) { return child.name == part; }); if (found == null) return null; }
            return found;
        }
        internal override void OnDestroyed() { SetParent(null); base.OnDestroyed(); }
    }

    public class Renderer : Component { public Material[] sharedMaterials { get; set; } = new Material[0]; }
    public sealed class MeshRenderer : Renderer {}

    public sealed class Shader : Object { public static Shader Find(string name) { Shader shader = new Shader(); shader.name = name; return shader; } }

    public class Material : Object {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public Material(Shader shader) {}
        public Material(Material source) { name = source.name; textures = new Dictionary<string, Texture>(source.textures); floats = new Dictionary<string, float>(source.floats); mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        /// <summary>
        /// This stub lists only textures that were set, and HasProperty knows only set values; in
        /// Unity both follow the shader's declared properties.
        /// </summary>
        public string[] GetTexturePropertyNames() { return new List<string>(textures.Keys).ToArray(); }
        public Texture GetTexture(string propertyName) { Texture texture; textures.TryGetValue(propertyName, out texture); return texture; }
        public void SetTexture(string propertyName, Texture value) { textures[propertyName] = value; }
        public bool HasProperty(string propertyName) { return textures.ContainsKey(propertyName) || floats.ContainsKey(propertyName); }
        public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
    }

    public class Texture : Object {
        internal Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        internal Texture(int width, int height) { Resize(width, height); }
        internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; pixels = new Color[newWidth * newHeight]; }
    }

    public sealed class Texture2D : Texture {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) {}
        public Color GetPixel(int x, int y) { return pixels[Wrap(y, height) * width + Wrap(x, width)]; }
        public Color GetPixelBilinear(float u, float v) {
            float x = u * width - .5f, y = v * height - .5f; int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float tx = x - x0, ty = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx), ty);
        }
        int Wrap(int i, int size) { return wrapMode == TextureWrapMode.Clamp ? Math.Min(Math.Max(i, 0), size - 1) : (i % size + size) % size; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) { for (int row = 0; row < blockHeight; row++) Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        // Reads from the active render texture, both with row 0 at the bottom.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++) Array.Copy(from.pixels, ((int)source.y + row) * from.width + (int)source.x, pixels, (destY + row) * width + destX, (int)source.width);
        }
        // Uploading to the GPU has nothing to do here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {}
    }

    public sealed class RenderTexture : Texture {
        RenderTexture(int width, int height) : base(width, height) {}
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture(width, height); }
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics {
        public static void Blit(Texture source, RenderTexture dest) {
            // This Blit samples the nearest pixels whatever the filterMode and leaves
            // RenderTexture.active alone. Unity filters and makes dest the active target.
            for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++) dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion {
        // PNG rows run top down; they are turned so that row 0 is the bottom.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            for (int i = 0; i < tex.pixels.Length; i++) { int at = BottomUp(i, image.Width, image.Height) * 4; tex.pixels[i] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]); }
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex) {
            byte[] data = new byte[tex.pixels.Length * 4];
            for (int i = 0; i < tex.pixels.Length; i++) { Color c = tex.pixels[BottomUp(i, tex.width, tex.height)]; data[i * 4] = Byte(c.r); data[i * 4 + 1] = Byte(c.g); data[i * 4 + 2] = Byte(c.b); data[i * 4 + 3] = Byte(c.a); }
            using (MemoryStream stream = new MemoryStream()) { new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream); return stream.ToArray(); }
        }
        // The index, counted from the bottom row, of the pixel that stands at index i counted from the top.
        static int BottomUp(int i, int width, int height) { return (height - 1 - i / width) * width + i % width; }
        static byte Byte(float value) { return (byte)Math.Round(Mathf.Clamp01(value) * 255f); }
    }

    public static class Mathf {
        public static int NextPowerOfTwo(int value) { int power = 1; while (power < value) power <<= 1; return power; }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp01(float value) { return Math.Min(Math.Max(value, 0f), 1f); }
    }

    public static class SystemInfo { public static int maxTextureSize { get { return 16384; } } }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color Lerp(Color x, Color y, float t) { return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Color32 {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
}

namespace UnityEngine.SceneManagement {
    public struct Scene { internal int handle; }

    public static class SceneManager {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() { Scene scene = new Scene(); scene.handle = 1; return scene; }
        // The scene's root objects, and with them their children, are destroyed first, then
        // sceneUnloaded is raised.
        public static void UnloadSceneAsync(Scene scene) {
            // Unloading is synchronous and returns nothing in this stub; Unity's UnloadSceneAsync
            // returns an AsyncOperation and finishes later.
            foreach (GameObject gameObject in objects.ToArray()) if (gameObject.scene.handle == scene.handle && gameObject.transform.parent == null) Object.Destroy(gameObject);
            if (sceneUnloaded != null) sceneUnloaded(scene);
        }
    }
}

namespace UnityEngine.TextCore {
    public struct GlyphRect {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public struct GlyphMetrics {}
}

namespace UnityEngine.UI {
    // Marking a graphic for rebuild has nothing to redraw here.
    public abstract class Graphic : MonoBehaviour { public void SetAllDirty() {} }
}
