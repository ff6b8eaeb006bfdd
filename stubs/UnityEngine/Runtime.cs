// Stand-in for Unity's runtime parts: clocks, input, layers, physics, rendering types and asset
// bundles. Nothing is drawn; textures hold their size and pixels only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Space, Return, Escape, Tab, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => s_pressed.Contains(key);
        /// <summary>
        /// True in every frame the key is held, as GetKey is; Unity's GetKeyDown is true only in
        /// the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table; Unity reads its layer names from the project's settings.
        /// </summary>
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "piece", "Water", "UI", "viewblock" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public class Renderer : Component
    {
        public Bounds localBounds;
        /// <summary>
        /// Shifts the local box by the position only; Unity's bounds also take in the object's
        /// rotation and scale.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + localBounds.center, localBounds.size);
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum ForceMode
    {
        Force, Acceleration, Impulse, VelocityChange
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        // The stand-in has no mass: every mode changes the velocity directly.
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4, ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat, Clamp
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private byte[] _raw;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height);

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }

        public void SetPixels(Color[] colors) => _pixels = colors;
        public void LoadRawTextureData(byte[] data) => _raw = data;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect and pivot are ignored; Unity cuts the sprite from that rect of the texture around
        /// that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    /// <summary>
    /// Reads the stand-in's bundle format: one object a line, "path | x y z | components", the
    /// components assembly-qualified and parted by ';'. Its objects are assets: nothing wakes.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _objects = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n').Where(l => l.Trim() != "" && !l.StartsWith("#")))
            {
                string[] cells = line.Split('|').Select(c => c.Trim()).ToArray();
                int slash = cells[0].LastIndexOf('/');
                GameObject go = new GameObject(cells[0].Substring(slash + 1), true);
                if (slash >= 0) go.transform.SetParent(bundle._objects[cells[0].Substring(0, slash)].transform, false);
                float[] p = cells[1].Split(' ').Select(float.Parse).ToArray();
                go.transform.localPosition = new Vector3(p[0], p[1], p[2]);
                foreach (string type in cells[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    go.AddComponent(Type.GetType(type.Trim(), true));
                }
                bundle._objects[cells[0]] = go;
            }
            return bundle;
        }

        /// <summary>
        /// A name not in the bundle throws KeyNotFoundException here; Unity's LoadAsset returns
        /// null.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => (T)(Object)_objects[name];
    }
}
