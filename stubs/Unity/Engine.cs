// Stand-in for the Unity engine; Player runs its scenes and frames.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using StbImageSharp;
using N = System.Numerics;

namespace UnityEngine;

public static class Player
{
    internal static List<GameObject> Objects = new();
    internal static List<IEnumerator> Coroutines = new();
    public static Dictionary<string, Action> Scenes = new();
    internal static string PendingScene;
    static Stopwatch clock_ = Stopwatch.StartNew();
    internal static float Now => (float)clock_.Elapsed.TotalSeconds;
    public static KeyCode? Pressed;
    public static bool Quitting;

    internal static List<Component> Active(params GameObject[] objects) => objects.Where(o => o.activeSelf).SelectMany(o => o.Components).ToList();

    static List<MonoBehaviour> behaviours(params GameObject[] objects) => Active(objects).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();

    public static void Frame()
    {
        if (PendingScene != null)
        {
            Objects.SelectMany(o => o.Components).ToList().ForEach(c => Send(c, "OnDestroy"));
            (Objects, Coroutines) = (new(), new());
            Scenes[PendingScene]();
            PendingScene = null;
        }
        Time.deltaTime = Now - Time.time;
        Time.time += Time.deltaTime;
        foreach (MonoBehaviour b in behaviours(Objects.ToArray()).Where(b => !b.Started))
        {
            b.Started = true;
            Send(b, "Start");
        }
        behaviours(Objects.ToArray()).ForEach(b => Send(b, "Update"));
        Pressed = null;
        float[] data = new float[(int)(Time.deltaTime * 48000)];
        foreach (GameObject o in Objects.ToList())
        {
            Array.Clear(data);
            // Unity calls OnAudioFilterRead on its audio thread; here it runs each frame on the
            // calling thread, with one channel and deltaTime×48000 samples.
            behaviours(o).ForEach(b => Send(b, "OnAudioFilterRead", data, 1));
        }
        foreach (IEnumerator c in Coroutines.ToList())
        {
            if (!(c.Current is YieldInstruction y && y.keepWaiting) && !c.MoveNext())
            {
                Coroutines.Remove(c);
            }
        }
    }

    internal static object Send(object target, string message, params object[] args) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, args);
}

public class Object
{
    /// <summary>
    /// Destroy does nothing in this stub, unlike Unity, which removes the object; it stays in
    /// Player.Objects.
    /// </summary>
    public static void Destroy(Object obj) { }
    public static T FindObjectOfType<T>() => Player.Active(Player.Objects.ToArray()).OfType<T>().FirstOrDefault();
}

public class GameObject : Object
{
    internal List<Component> Components = new();
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);
    public Transform transform { get; }

    public GameObject()
    {
        transform = AddComponent<Transform>();
        Player.Objects.Add(this);
    }

    /// <summary>
    /// SetActive only sets the flag here, whereas Unity also calls OnEnable and OnDisable on the
    /// object's behaviours.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new() { gameObject = this };
        Components.Add(component);
        // Awake runs at once even on an inactive object, while Unity waits until the object
        // becomes active.
        Player.Send(component, "Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool Started;

    public void StartCoroutine(IEnumerator routine)
    {
        if (routine.MoveNext())
        {
            Player.Coroutines.Add(routine);
        }
    }
}

public class Transform : Component
{
    public Transform parent;
    /// <summary>
    /// Position is a plain field here, not a world position worked out from the parent chain as in
    /// Unity.
    /// </summary>
    public Vector3 position;
    public N.Quaternion rotation = N.Quaternion.Identity;
    public Vector3 localScale;
    public Vector3 InverseTransformDirection(Vector3 direction) => N.Quaternion.Inverse(rotation) * direction;
}

public class Camera : Behaviour
{
    public float fieldOfView = 60f;
}

public class Material
{
    public Texture mainTexture;
}

public class Renderer : Behaviour
{
    public Material material = new();
}

public class Texture : Object
{
    public int width, height;
    public byte[] Data;

    public Texture(int width, int height) => (this.width, this.height, Data) = (width, height, new byte[width * height * 4]);

    internal static Texture2D Decode(byte[] data)
    {
        ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        return new Texture2D(image.Width, image.Height) { Data = image.Data };
    }
}

public enum TextureFormat { RGBA32 }

public class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat = default, bool mipChain = true) : base(width, height) { }
    public void LoadRawTextureData(byte[] data) => Data = data;
    /// <summary>
    /// Apply does nothing here, unlike Unity, which uploads the pixels to the GPU;
    /// LoadRawTextureData has already replaced Data.
    /// </summary>
    public void Apply() { }
}

public class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth) : base(width, height) { }
}

public class WebCamTexture : Texture
{
    public static string ImagePath;
    public WebCamTexture() : base(16, 16) { }

    public void Play()
    {
        if (ImagePath != null)
        {
            Texture image = Decode(File.ReadAllBytes(ImagePath));
            (width, height, Data) = (image.width, image.height, image.Data);
        }
    }

    public void Stop() { }
    public Color32[] GetPixels32() => MemoryMarshal.Cast<byte, Color32>(Data).ToArray();
}

public record struct Color32(byte r, byte g, byte b, byte a);

public record struct Vector2(float x, float y);

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 left => new(-1f, 0f, 0f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public float magnitude => n(this).Length();
    static N.Vector3 n(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
    static Vector3 u(N.Vector3 v) => new(v.X, v.Y, v.Z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => u(n(a) + n(b));
    public static Vector3 operator -(Vector3 a, Vector3 b) => u(n(a) - n(b));
    public static Vector3 operator *(float f, Vector3 v) => u(f * n(v));
    public static Vector3 operator *(N.Quaternion q, Vector3 v) => u(N.Vector3.Transform(n(v), q));

    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float angle = MathF.Acos(Math.Clamp(N.Vector3.Dot(n(from), n(to)) / (from.magnitude * to.magnitude), -1f, 1f)) / Mathf.Deg2Rad;
        return N.Vector3.Dot(n(axis), N.Vector3.Cross(n(from), n(to))) < 0f ? -angle : angle;
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public static float Tan(float f) => MathF.Tan(f);
    public static float Abs(float f) => MathF.Abs(f);
}

public static class Time
{
    public static float time, deltaTime;
}

public static class Screen
{
    /// <summary>
    /// The height is fixed at 1080 in this stub, while Unity reports the real screen height.
    /// </summary>
    public static int height = 1080;
}

public enum KeyCode { Escape }

public static class Input
{
    public static bool GetKeyDown(KeyCode key) => Player.Pressed == key;
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.WriteLine($"Error: {message}");
}

public static class Application
{
    public static string absoluteURL = "";
    public static void Quit() => Player.Quitting = true;
}

public class YieldInstruction
{
    public virtual bool keepWaiting => false;
}

public class AsyncOperation : YieldInstruction
{
    System.Threading.Tasks.Task task_;
    internal AsyncOperation(System.Threading.Tasks.Task task) => task_ = task;
    public override bool keepWaiting => !task_.IsCompleted;
}

public class WaitForSecondsRealtime : YieldInstruction
{
    float until_ = Player.Now;
    public WaitForSecondsRealtime(float seconds) => until_ += seconds;
    public override bool keepWaiting => Player.Now < until_;
}

public static class JsonUtility
{
    static JsonSerializerOptions options_ = new() { IncludeFields = true };
    public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options_);
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options_);
}

public static class PlayerPrefs
{
    public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity-playerprefs.json");
    static Dictionary<string, string> prefs => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new();

    /// <summary>
    /// Every set or delete rewrites the JSON file at once and Save does nothing, unlike Unity,
    /// which keeps changes in memory until Save or quit.
    /// </summary>
    static void change(Action<Dictionary<string, string>> change)
    {
        Dictionary<string, string> changed = prefs;
        change(changed);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(changed));
    }

    public static int GetInt(string key, int defaultValue) => int.Parse(GetString(key, $"{defaultValue}"));
    public static void SetInt(string key, int value) => change(p => p[key] = $"{value}");
    public static string GetString(string key, string defaultValue) => prefs.GetValueOrDefault(key, defaultValue);
    public static void SetString(string key, string value) => change(p => p[key] = value);
    public static void DeleteKey(string key) => change(p => p.Remove(key));
    public static void Save() { }
}

public static class SubsystemManager
{
    public static void GetSubsystemDescriptors<T>(List<T> descriptors) where T : new()
    {
        if (XR.Management.XRGeneralSettings.Instance != null)
        {
            descriptors.Add(new T());
        }
    }
}
