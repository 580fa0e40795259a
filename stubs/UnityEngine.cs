// Stand-in for the Unity engine (a host, not rebuilt): objects and components, the maths types, shaders,
// materials, asset bundles, compute buffers and the UI controls that the plug-in touches. Nothing is rendered:
// a compute buffer keeps what a draw would hand to the GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private const BindingFlags InstanceMethods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public string name { get; set; }

        /// <summary>Calls the object's OnDestroy, as the engine does when it destroys a component.</summary>
        public static void Destroy(Object obj)
        {
            // OnDestroy runs at once here, while Unity delays destruction to the end of the
            // current frame and calls OnDestroy then.
            CallEngineMessage(obj, "OnDestroy");
        }

        protected static void CallEngineMessage(Object obj, string methodName)
        {
            obj.GetType().GetMethod(methodName, InstanceMethods)?.Invoke(obj, null);
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public class GameObject : Object
    {
        /// <summary>Creates the component and calls its Awake, as the engine does when a component is added.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            // Only Awake is called, and the component is not attached to this object, while Unity
            // also calls OnEnable at once and Start before the component's first update.
            var component = new T();
            CallEngineMessage(component, "Awake");
            return component;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning : Unity] {message}");
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>Rotates the point: p + w*t + u×t with t = 2u×p, u being the vector part.</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            var tx = 2f * (rotation.y * point.z - rotation.z * point.y);
            var ty = 2f * (rotation.z * point.x - rotation.x * point.z);
            var tz = 2f * (rotation.x * point.y - rotation.y * point.x);
            return new Vector3(
                point.x + rotation.w * tx + rotation.y * tz - rotation.z * ty,
                point.y + rotation.w * ty + rotation.z * tx - rotation.x * tz,
                point.z + rotation.w * tz + rotation.x * ty - rotation.y * tx);
        }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }

    /// <summary>Reads a bundle file whose lines are <c>asset path = object name</c>; a missing file gives null.</summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _assets = new Dictionary<string, string>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var bundle = new AssetBundle();
            foreach (var line in File.ReadAllLines(path).Where(line => !line.StartsWith("#")))
            {
                var parts = line.Split('=');
                if (parts.Length == 2)
                {
                    bundle._assets[parts[0].Trim()] = parts[1].Trim();
                }
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            return _assets.TryGetValue(name, out var objectName) ? new T { name = objectName } : null;
        }

        public T[] LoadAllAssets<T>() where T : Object, new()
        {
            return _assets.Values.Select(objectName => new T { name = objectName }).ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The flag is ignored here: assets already handed out stay as they are, whereas Unity
            // given true also destroys them.
            _assets.Clear();
        }
    }

    public class ComputeBuffer
    {
        /// <summary>
        /// Unity's constructor also takes a stride in bytes; here contents holds boxed elements, so
        /// no stride is needed.
        /// </summary>
        public ComputeBuffer(int count)
        {
            this.count = count;
            contents = new object[count];
        }

        public int count { get; }

        /// <summary>What a draw hands to the GPU.</summary>
        public object[] contents { get; }

        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            Array.Copy(data, managedBufferStartIndex, contents, computeBufferStartIndex, count);
        }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Slider : MonoBehaviour
    {
        public float maxValue;
        public float value;
        public bool interactable;
        public ColorBlock colors;
    }

    public class Image : MonoBehaviour
    {
        public bool enabled;
        public Color color;
    }

    public class Text : MonoBehaviour
    {
        public string text;
    }
}
