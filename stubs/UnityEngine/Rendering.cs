// Stand-in for the Unity engine: cameras, meshes, materials, particles and sound keep what they
// are given; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    // A plain perspective camera: screen points, viewport points and rays agree.
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public float fieldOfView = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>
        /// Unity picks only an enabled camera; here a disabled camera tagged MainCamera still
        /// counts.
        /// </summary>
        public static Camera main => all.FirstOrDefault(c => c && c.gameObject.tag == "MainCamera");

        public Camera() => all.Add(this);

        float Tan => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            return new Vector3((p.x / (p.z * Tan * aspect) + 1f) / 2f, (p.y / (p.z * Tan) + 1f) / 2f, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var v = WorldToViewportPoint(world);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            var local = new Vector3((screen.x / Screen.width * 2f - 1f) * Tan * aspect, (screen.y / Screen.height * 2f - 1f) * Tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public struct RaycastHit
    {
        public Transform transform;
    }

    public static class Physics
    {
        // There are no physics here: nothing is hit.
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            return false;
        }
    }

    public static class RenderSettings
    {
        public static float fogStartDistance, fogEndDistance;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public MaterialPropertyBlock block;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public class Collider : Component { }

    public sealed class MeshCollider : Collider { }

    public sealed class CapsuleCollider : Collider
    {
        public float radius, height;
        public Vector3 center;
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
    }

    public sealed class MaterialPropertyBlock
    {
        public readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetColor(int id, Color c) => values[id] = c;
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBAHalf }

    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Texture
    {
        public readonly int width, height;
        public TextureWrapMode wrapMode;
        public int anisoLevel;
        Color[] pixels;

        Texture2D() { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Stores the array as given with no size check, where Unity rejects an array whose length
        /// is not width times height; Apply does nothing here.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = colors;
        public void Apply() { }
    }

    public sealed class Material : Object
    {
        public Texture mainTexture;

        public Material() { }
        /// <summary>
        /// Only the name and main texture are copied, where Unity copies every property of the
        /// source.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
        }
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// Every argument is ignored: the curve holds no keys, unlike Unity's two-key ease.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Sphere, Box }

    public sealed class ParticleSystem : Component
    {
        public readonly MainModule main = new MainModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public bool isPlaying { get; private set; }
        public int emitted;

        public void Play() => isPlaying = true;
        /// <summary>
        /// Only clears isPlaying; both arguments are ignored, while in Unity StopEmittingAndClear
        /// also removes live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
        public void Emit(EmitParams emitParams, int count) => emitted += count;

        public sealed class MainModule
        {
            public ParticleSystemSimulationSpace simulationSpace;
            public float gravityModifier, startLifetime, startSpeed;
            public MinMaxCurve startSize;
            public Color startColor;
            public bool prewarm;
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public sealed class EmissionModule
        {
            public bool enabled = true;
            public float rateOverTime;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public Vector3 position, scale;
        }

        public struct MinMaxCurve
        {
            public float min, max;
            public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color startColor;
            public float startSize, startLifetime;
        }
    }

    public sealed class AudioClip : Object
    {
        public float[] data;
        public int frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], frequency = frequency };

        public bool SetData(float[] samples, int offset)
        {
            Array.Copy(samples, 0, data, offset, samples.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip lastPlayed;
        /// <summary>
        /// Only remembers the clip, ignoring volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastPlayed = clip;
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }
}
