// Stand-in for Unity's engine (UnityEngine and UnityEngine.Rendering), not Unity: the objects,
// components and values the plug-in reads. Engine-driven values are plain statics the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int s_lastInstanceId;
        private readonly int _instanceId = ++s_lastInstanceId;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _instanceId;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            // Interop components are made through their native-pointer constructor.
            var pointerConstructor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            T component = pointerConstructor != null
                ? (T)pointerConstructor.Invoke(new object[] { IntPtr.Zero })
                : Activator.CreateInstance<T>();
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            return component;
        }

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        /// <summary>The object's own components; the stand-in keeps no child hierarchy.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            new(gameObject?.Components.OfType<T>().ToArray() ?? Array.Empty<T>());
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = new(0f, 0f, 0f, 1f);
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        /// <summary>
        /// The pointer is ignored, whereas an Il2CppInterop MonoBehaviour built from a pointer
        /// wraps the native object at that address.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public sealed class Camera : Component;

    public class Renderer : Component
    {
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public SkinQuality quality { get; set; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName { get; set; }
        public static string graphicsDeviceVendor { get; set; }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static Resolution currentResolution { get; set; } = new() { width = 1920, height = 1080, refreshRate = 60 };
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }

        /// <summary>The stand-in runs at the first quality level.</summary>
        public static int GetQualityLevel() => 0;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float value) => (int)Math.Round(value);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public readonly float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;

        /// <summary>Degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            // Unity returns 0 once the dot product is within a small epsilon of 1; this version
            // always takes Acos, so near-identical rotations give a tiny nonzero angle.
            float dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return (float)(Math.Acos(dot) * 2d * 180d / Math.PI);
        }
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        /// <summary>The last frame's timing, set by the host; null while none is available.</summary>
        public static FrameTiming? Latest { get; set; }

        /// <summary>
        /// Does nothing, whereas Unity records the frame timings that GetLatestTimings reads; here
        /// those timings come only from Latest.
        /// </summary>
        public static void CaptureFrameTimings() { }

        /// <summary>
        /// Writes at most one entry, at index 0, however many frames numFrames asks for, whereas
        /// Unity fills up to numFrames entries from its captured history.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, Il2CppStructArray<FrameTiming> timings)
        {
            if (Latest == null || numFrames == 0 || timings.Length == 0) return 0;
            timings[0] = Latest.Value;
            return 1;
        }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class CommandBuffer;

    public enum ShadowCastingMode { Off, On }
}
