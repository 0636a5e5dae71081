// Stand-in for Unity's value types, clock, assets and scene API as the mod uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIns;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>The rotation that turns the z axis to face forward, here about the up axis only.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            float yaw = MathF.Atan2(forward.x, forward.z);
            return new Quaternion(0, MathF.Sin(yaw / 2), 0, MathF.Cos(yaw / 2));
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    /// <summary>Padding for a layout group; no layout is computed here, so it is only kept.</summary>
    public class RectOffset
    {
        /// <summary>
        /// The four values are dropped in this stub, while Unity's RectOffset keeps them as left,
        /// right, top and bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public struct Mathf
    {
        public const float PI = MathF.PI;
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);

        /// <summary>Smooth 2D value noise in 0..1: hashed lattice values blended with a smoothstep.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            float sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
            float top = Lerp(Hash(x0, y0), Hash(x0 + 1, y0), sx);
            float bottom = Lerp(Hash(x0, y0 + 1), Hash(x0 + 1, y0 + 1), sx);
            return Lerp(top, bottom, sy);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Hash(int x, int y)
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177;
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }

    public static class Time
    {
        /// <summary>
        /// All four read one engine clock, so time scale has no effect here; in Unity time is
        /// scaled and held for the frame, while realtimeSinceStartup keeps running.
        /// </summary>
        public static float realtimeSinceStartup => Engine.Now;
        public static float time => Engine.Now;
        public static float unscaledTime => Engine.Now;
        public static float unscaledDeltaTime => Engine.DeltaTime;
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string in this stub; Unity returns the version set for the built application.
        /// </summary>
        public static string version => "1.0.0";
    }

    public class Screen { }

    public static class Resources
    {
        /// <summary>Loaded assets and the scene's objects of that type, active or not.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Asset.Loaded.OfType<T>().Where(a => a != null)
                .Concat(Object.FindObjectsOfType<T>(true)).ToArray());
    }

    /// <summary>An asset that isn't part of a scene: sprites and textures.</summary>
    public abstract class Asset : Object
    {
        internal static readonly List<Asset> Loaded = new List<Asset>();
        protected Asset() => Loaded.Add(this);
    }

    public class Sprite : Asset
    {
        /// <summary>Stand-in: a named sprite, as the game's assets provide them.</summary>
        public Sprite(string name) => this.name = name;
    }

    public class Texture : Asset { }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The constructor, LoadRawTextureData and Apply keep nothing in this stub; Unity's texture
        /// holds the pixels, and Apply uploads them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

        public void LoadRawTextureData(Il2CppStructArray<byte> data) { }
        public void Apply() { }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class CanvasGroup : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
    }

    /// <summary>A yield instruction is an enumerator that keeps a coroutine waiting while MoveNext is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private float _until = -1;

        public WaitForSecondsRealtime(float time) => _seconds = time;

        /// <summary>The wait starts the first time it is asked, as Unity's does.</summary>
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = Time.realtimeSinceStartup + _seconds;
                return Time.realtimeSinceStartup < _until;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveScene };
    }
}
