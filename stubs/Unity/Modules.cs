// Stand-in for Unity's modules, TextMeshPro and the maker's Unity packages.
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string Name;
        /// <summary>
        /// Any registered scene name counts as valid here, while Unity's GetSceneByName gives a
        /// valid scene only for a loaded scene.
        /// </summary>
        public bool IsValid() => Player.Scenes.ContainsKey(Name);
    }

    public static class SceneManager
    {
        public static Scene GetSceneByName(string name) => new() { Name = name };
        public static void LoadScene(string sceneName) => Player.PendingScene = sceneName;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError, ProtocolError }

        static HttpClient client_ = new();
        HttpRequestMessage message_;
        public UploadHandlerRaw uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result;
        public long responseCode;
        public string error;

        public UnityWebRequest(string url, string method) => message_ = new(new HttpMethod(method), url);
        /// <summary>
        /// Headers are dropped in this stub, unlike Unity, which sends them, so bodies go out
        /// without the Content-Type that callers set.
        /// </summary>
        public void SetRequestHeader(string name, string value) { }
        public AsyncOperation SendWebRequest() => new(send());
        public void Dispose() { }

        async Task send()
        {
            try
            {
                message_.Content = uploadHandler == null ? null : new ByteArrayContent(uploadHandler.data);
                using HttpResponseMessage response = await client_.SendAsync(message_);
                (responseCode, error) = ((long)response.StatusCode, response.ReasonPhrase);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (result == Result.Success)
                {
                    downloadHandler?.Receive(await response.Content.ReadAsByteArrayAsync());
                }
            }
            catch (Exception e)
            {
                (error, result) = (e.Message, Result.ConnectionError);
            }
        }
    }

    public class DownloadHandler
    {
        public bool isDone;
        public string text;
        internal virtual void Receive(byte[] data) => (text, isDone) = (System.Text.Encoding.UTF8.GetString(data), true);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture;
        internal override void Receive(byte[] data) => (texture, isDone) = (Texture.Decode(data), true);
    }

    public class UploadHandlerRaw
    {
        public byte[] data;
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }
}

namespace UnityEngine.UI
{
    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable { }

    public class Toggle : Selectable
    {
        bool isOn_ = true;
        public Action<bool> onValueChanged;

        public bool isOn
        {
            get => isOn_;
            set
            {
                if (isOn_ != value)
                {
                    isOn_ = value;
                    onValueChanged?.Invoke(value);
                }
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
    }
}

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel { High }

    public enum SpeechSystemStatus { Stopped, Running }

    public class DictationRecognizer
    {
        static DictationRecognizer listening_;
        public event Action<string, ConfidenceLevel> DictationResult;
        public DictationRecognizer(ConfidenceLevel minimumConfidence) { }
        public SpeechSystemStatus Status => listening_ == this ? SpeechSystemStatus.Running : SpeechSystemStatus.Stopped;
        public void Start() => listening_ = this;
        public void Stop() => listening_ = null;
        public static void Hear(string phrase) => listening_?.DictationResult?.Invoke(phrase, ConfidenceLevel.High);
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader
    {
        public string name;
    }

    public class XRManagerSettings
    {
        public XRLoader activeLoader;
    }

    public class XRGeneralSettings
    {
        public static XRGeneralSettings Instance;
        public XRManagerSettings Manager;
    }
}

namespace UnityEngine.XR.ARSubsystems
{
    public class XRFaceSubsystemDescriptor { }
}

namespace UnityEngine.XR.ARFoundation
{
    public static class LoaderUtility
    {
        /// <summary>
        /// Both calls do nothing here, while AR Foundation starts and stops the XR loader.
        /// </summary>
        public static void Initialize() { }
        public static void Deinitialize() { }
    }
}

namespace FfmpegUnity
{
    public class FfplayCommand : MonoBehaviour
    {
        public string InputPath;
        internal ConcurrentQueue<float> Samples = new();
        bool stop_;
        public bool IsRunning { get; private set; }
        public Texture2D VideoTexture { get; } = new(512, 512);

        public void Play()
        {
            IsRunning = true;
            Uri uri = new(InputPath);
            new Thread(() =>
            {
                try
                {
                    using BinaryReader reader = new(new BufferedStream(new TcpClient(uri.Host, uri.Port).GetStream()));
                    while (!stop_)
                    {
                        Samples.Enqueue(reader.ReadInt16() / 32768f);
                    }
                }
                catch (Exception)
                {
                }
                IsRunning = false;
            }) { IsBackground = true }.Start();
        }

        private void OnDestroy() => stop_ = true;
    }

    public class FfplayAudio : MonoBehaviour
    {
        private void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = GetComponent<FfplayCommand>().Samples.TryDequeue(out float sample) ? sample : 0f;
            }
        }
    }
}

namespace uAnime4K
{
    public static class ImageFilter
    {
        public static void Upscale_A_Fast(Texture source, RenderTexture destination)
        {
            for (int i = 0; i < destination.width * destination.height; i++)
            {
                int x = i % destination.width * source.width / destination.width, y = i / destination.width * source.height / destination.height;
                Array.Copy(source.Data, (y * source.width + x) * 4, destination.Data, i * 4, 4);
            }
        }
    }
}

namespace UnityCommandLineParser
{
    public class CommandLineCommandAttribute : Attribute
    {
        public string Name;
        public CommandLineCommandAttribute(string name) => Name = name;
    }

    public static class CommandLineParser
    {
        public static void Run(Assembly assembly, string[] args) => assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
            .Where(m => m.GetCustomAttribute<CommandLineCommandAttribute>() is { } command && args.Contains("-" + command.Name)).ToList().ForEach(m => m.Invoke(null, null));
    }
}
