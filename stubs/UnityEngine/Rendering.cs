// Stand-in for the Unity engine's rendering, particle and audio state: it keeps what the add-ons
// set and read back, and draws nothing.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>The stand-in has every shader: it returns one of that name.</summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format and mipChain are ignored here, and pixels are kept as Colors whatever the format,
        /// whereas Unity allocates the texture in the given format, with mip levels when mipChain
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }

        /// <summary>Takes the size from a PNG's header; data that is not a PNG returns false.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only the PNG signature and the header's size are read here, and no pixels are
            // decoded; Unity's LoadImage also accepts JPG data and fills the texture with the
            // decoded image.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            pixels = markNonReadable ? null : new Color[width * height];
            return true;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; name = source.name; }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get { return shared.ToArray(); } set { shared = value.ToArray(); instanced = false; } }
        public Material sharedMaterial { get { return shared.FirstOrDefault(); } }

        /// <summary>The first read makes per-renderer copies, named "(Instance)", as the engine does.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return shared.ToArray();
            }
            set { shared = value.ToArray(); instanced = true; }
        }
        public Material material
        {
            get { return materials.FirstOrDefault(); }
            set { materials = new[] { value }; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float startWidth, endWidth, time;
        public Color startColor, endColor;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera"); }
        }
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }

    public class ParticleSystem : Behaviour
    {
        public struct MinMaxCurve
        {
            public float constant;
            public static implicit operator MinMaxCurve(float v) { return new MinMaxCurve { constant = v }; }
        }
        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) { return new MinMaxGradient { color = c }; }
        }
        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
        public class MainModule
        {
            public float duration;
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public int maxParticles;
            public bool loop, playOnAwake;
            public ParticleSystemStopAction stopAction;
        }
        public class EmissionModule
        {
            public MinMaxCurve rateOverTime;
            public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] value) { bursts = value; }
        }
        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public float radius;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public bool isPlaying { get; private set; }
        private float playedAt;

        public void Play() { isPlaying = true; playedAt = Time.time; }
        /// <summary>
        /// withChildren is ignored here; in Unity, true also stops the particle systems on child
        /// objects.
        /// </summary>
        public void Stop(bool withChildren = true) { isPlaying = false; }

        /// <summary>A burst that does not loop ends after its duration plus the particles' lifetime.</summary>
        private void Update()
        {
            if (!isPlaying || main.loop || Time.time - playedAt < main.duration + main.startLifetime.constant) return;
            isPlaying = false;
            // Only Destroy is acted on here; Unity also deactivates the GameObject for Disable and
            // sends OnParticleSystemStopped for Callback.
            if (main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
        }
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>The stand-in prints the sound it starts and stops.</summary>
        public void Play()
        {
            isPlaying = clip != null;
            if (isPlaying) StandIn.Engine.Print("[FX] sound " + clip.name + " playing" + (loop ? " in a loop" : "") + " at volume " + volume.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }
        public void Stop()
        {
            if (isPlaying) StandIn.Engine.Print("[FX] sound " + clip.name + " stopped");
            isPlaying = false;
        }
    }
}
