// Stand-in for the Unity engine's UnityEngine namespace: only the members the plug-in calls. A host
// program drives it: it presses keys, runs frames and reads the cursor and opened URLs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using SkiaSharp;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, so that FindObjectsOfType can find what the host put in the scene.
        private static readonly List<Object> Live = new List<Object>();

        public Object() { lock (Live) Live.Add(this); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (Live) return Live.OfType<T>().ToArray();
        }

        public static void Destroy(Object obj)
        {
            lock (Live) Live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        public string name = "GameObject";
    }

    public class Coroutine { }

    public class WaitForEndOfFrame { }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; } = new GameObject();

        /// <summary>Runs the routine to completion at once, nested routines included.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator nested) StartCoroutine(nested);
            }
            return new Coroutine();
        }
    }

    public enum KeyCode
    {
        None, Return, KeypadEnter, Insert,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        /// <summary>The keys the host presses in the current frame.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => a > b ? a : b;
    }

    public static class Application
    {
        /// <summary>The URLs opened, in order, for the host to show.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static void OpenURL(string url) => OpenedUrls.Add(url);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            T result = JsonConvert.DeserializeObject<T>(json);
            if (result != null) FillBlanks(result);
            return result;
        }

        // Unity's serializer has no null for a [Serializable] class field: an absent or null one
        // is read as a new, blank object, in array elements too.
        private static void FillBlanks(object target)
        {
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = field.GetValue(target);
                if (value is Array array)
                {
                    foreach (object item in array) if (item != null) FillBlanks(item);
                }
                else if (field.FieldType.IsClass && !field.FieldType.IsArray && field.FieldType.IsSerializable
                    && field.FieldType != typeof(string))
                {
                    if (value == null) field.SetValue(target, value = Activator.CreateInstance(field.FieldType));
                    FillBlanks(value);
                }
            }
        }
    }

    public class Texture2D : Object
    {
        public readonly int width;
        public readonly int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public byte[] EncodeToJPG(int quality)
        {
            using (var bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(SKColors.Black);
                using (var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality)) return data.ToArray();
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>There is no renderer: the frame is a blank 1280x720 picture.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(1280, 720);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}
