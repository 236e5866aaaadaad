// The start: plays the Unity player, and clicks as typed.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FfmpegUnity;
using TMPro;
using UnityCommandLineParser;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Windows.Speech;
using UnityEngine.XR.Management;
using Object = UnityEngine.Object;

namespace MascotGirlClient.Example;

/// <summary>
/// Console driver for the client scene: Start builds it, Main keeps frames running about every 15
/// ms, and Command turns each typed line into the press a user would make on the matching control.
/// </summary>
public static class Program
{
    /// <summary>
    /// Runs until Application.Quit sets Player.Quitting. Each pass handles at most one typed line,
    /// then runs one frame, then echoes the client's message text if it changed.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(args);
        // Reading on a pool thread keeps frames running while nothing has been typed; the loop
        // only checks whether the read has finished.
        Task<string> line = Task.Run(Console.ReadLine);
        for (string shown = ""; !Player.Quitting; Thread.Sleep(15))
        {
            if (line.IsCompleted)
            {
                // ReadLine gives null at end of input, which becomes an Escape press, the same as
                // typing esc.
                Command(line.Result ?? "esc");
                line = Task.Run(Console.ReadLine);
            }
            Player.Frame();
            // With no ClientControlUI present, the last shown text is reused, so nothing is
            // printed.
            string text = Object.FindObjectOfType<ClientControlUI>()?.MessageText.text ?? shown;
            if (text != shown)
            {
                Console.WriteLine("> " + (shown = text));
            }
        }
    }

    /// <summary>
    /// Settings must be in place before the scene exists: LoadScene only marks "Client" as pending,
    /// and the Frame call then runs buildClient plus the first Start and Update of every behaviour.
    /// </summary>
    public static void Start(params string[] args)
    {
        // The "-ar" flag gives a non-null XRGeneralSettings.Instance, which buildClient checks
        // before adding a Face.
        XRGeneralSettings.Instance = args.Contains("-ar") ? new() { Manager = new() { activeLoader = new() { name = "ARKit Face Loader" } } } : null;
        // Takes the argument after "-webcam", so "-webcam face.png" gives "face.png"; it is null
        // when the flag is missing or comes last.
        WebCamTexture.ImagePath = args.SkipWhile(a => a != "-webcam").Skip(1).FirstOrDefault();
        Application.absoluteURL = args.FirstOrDefault(a => a.StartsWith("mascotgirl://")) ?? "";
        Player.Scenes["Client"] = buildClient;
        Player.Scenes["ReadQRCode"] = () => new GameObject().AddComponent<ReadQRCode>();
        // Runs before the scene is built, calling each matching command method once with no
        // arguments.
        CommandLineParser.Run(typeof(ClientControlUI).Assembly, args);
        SceneManager.LoadScene("Client");
        Player.Frame();
    }

    /// <summary>
    /// Splits only at the first space: "send hello there" gives the word "send" and the argument
    /// "hello there". With no ClientControlUI, the switch sees "" and no command runs, not even
    /// esc.
    /// </summary>
    public static void Command(string line)
    {
        string[] words = line.Split(' ', 2);
        string arg = words.Length > 1 ? words[1] : "";
        ClientControlUI ui = Object.FindObjectOfType<ClientControlUI>();
        Toggle face = ui?.GetComponent<CheckAR>().FaceToggle;
        switch (ui == null ? "" : words[0])
        {
            case "connect": click(ui.ConnectButton, ui.OnClickConnectButton); break;
            // The typed text goes into the input field before the send handler runs.
            case "send": click(ui.SendMessageButton, () => ui.MessageInputField.text = arg, ui.OnClickSendMessageButton); break;
            case "voice": click(ui.VoiceInputButton, ui.OnClickVoiceInputButton); break;
            case "say": DictationRecognizer.Hear(arg); break;
            case "settings": click(ui.SettingOpenButton, ui.OnClickSettingOpenButton); break;
            case "close": click(ui.SettingParent.GetComponent<Button>(), ui.OnClickSettingPanel); break;
            case "url": click(ui.HttpUrlInputField, () => ui.HttpUrlInputField.text = arg, () => ui.OnChangedHttpUrl(arg)); break;
            // Any argument other than "on" turns the toggle off. The toggle only fires its change
            // handler when the value actually changes.
            case "anime4k": click(ui.Anime4KToggle, () => ui.Anime4KToggle.isOn = arg == "on"); break;
            case "ar": click(face, () => face.isOn = arg == "on"); break;
            case "qr": click(ui.QRCodeButton, ui.OnClickedReadQRCodeButton); break;
            case "back": click(ui.GetComponent<Button>(), ui.OnClickBackPanel); break;
            // Input.GetKeyDown sees this key during the next frame's Update calls, and the frame
            // then clears it.
            case "esc": Player.Pressed = KeyCode.Escape; break;
            case "face" when Face.Instance != null:
                // Expects three numbers separated by single spaces and written with a dot for
                // decimals, for example "face 0 0 0.5".
                float[] p = arg.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                Face.Instance.transform.position = new Vector3(p[0], p[1], p[2]);
                break;
            case "show":
                Console.WriteLine($"connect {state(ui.ConnectButton)}, send {state(ui.SendMessageButton)}, settings {state(ui.HttpUrlInputField)} '{ui.HttpUrlInputField.text}' " +
                    $"{ui.Anime4KToggle.isOn}, face {state(face)} {face.isOn}, background {Texture(ui.Background)} at x {ui.Background.transform.position.x:0.00}, character {Texture(ui.RawVideo)}, " +
                    $"forward {Texture(ui.ForwardQuadComponent)}");
                break;
        }
    }

    /// <summary>
    /// Runs the actions in order, and only when the control is shown and interactable, so a hidden
    /// or greyed control ignores the command just as it would a tap.
    /// </summary>
    static void click(Selectable control, params Action[] actions)
    {
        if (state(control) == "usable")
        {
            Array.ForEach(actions, action => action());
        }
    }

    /// <summary>
    /// A hidden control reports "hidden" even when it is not interactable.
    /// </summary>
    static string state(Selectable control) => !control.gameObject.activeInHierarchy ? "hidden" : control.interactable ? "usable" : "greyed";

    /// <summary>
    /// Gives the main texture size, such as "512x512", or "none" when there is no renderer, the
    /// renderer is disabled or no texture is set.
    /// </summary>
    public static string Texture(Component quad) => quad.GetComponent<Renderer>() is { enabled: true, material.mainTexture: Texture t } ? $"{t.width}x{t.height}" : "none";

    /// <summary>
    /// Each component gets its own new GameObject, optionally parented so that its active state
    /// follows the parent.
    /// </summary>
    static T add<T>(GameObject parent = null) where T : Component, new()
    {
        GameObject gameObject = new();
        gameObject.transform.parent = parent?.transform;
        return gameObject.AddComponent<T>();
    }

    static T quad<T>(float distance) where T : Component, new()
    {
        T quad = add<Renderer>().gameObject.AddComponent<T>();
        quad.transform.position = new Vector3(0f, 0f, distance);
        return quad;
    }

    /// <summary>
    /// Assembles the client by hand: a camera; quads at depth 10 for the background, 5 for the
    /// character video and 4 for the forward image; audio and ffplay objects; and the canvas
    /// controls with their settings panel.
    /// </summary>
    static void buildClient()
    {
        Camera camera = add<Camera>();
        ClientControlUI ui = add<ClientControlUI>();
        GameObject canvas = ui.gameObject;
        canvas.AddComponent<Button>();
        ui.Background = quad<BackGroundQuad>(10f);
        ui.Background.ARCamera = camera;
        ui.Background.Position = ui.Background.transform.position;
        CharaQuadSize chara = quad<CharaQuadSize>(5f);
        chara.ARCamera = camera;
        ui.RawVideo = chara.gameObject.AddComponent<RawVideoViewer>();
        ui.SetVideoTexture = ui.RawVideo.gameObject.AddComponent<SetVideoTextureAnime4K>();
        // A disabled behaviour is skipped by Player's Start and Update until it is enabled.
        ui.SetVideoTexture.enabled = false;
        ui.ForwardQuadComponent = quad<ForwardQuad>(4f);
        ui.RawAudioComponent = add<RawAudio>();
        ui.SetVideoTexture.Ffplay = ui.Ffplay = add<FfplayCommand>();
        ui.Ffplay.gameObject.AddComponent<FfplayAudio>();

        ui.MessageText = add<TMP_Text>(canvas);
        ui.ControlParent = new GameObject();
        ui.ControlParent.transform.parent = canvas.transform;
        ui.ConnectButton = add<Button>(ui.ControlParent);
        ui.MessageInputField = add<TMP_InputField>(ui.ControlParent);
        ui.SendMessageButton = add<Button>(ui.ControlParent);
        ui.VoiceInputButton = add<Button>(ui.ControlParent);
        ui.SettingOpenButton = add<Button>(ui.ControlParent);
        ui.SettingParent = add<Button>(canvas).gameObject;
        // While the panel is inactive, every control under it reports "hidden", so settings
        // commands are ignored until "settings" opens it.
        ui.SettingParent.SetActive(false);
        ui.HttpUrlInputField = add<TMP_InputField>(ui.SettingParent);
        ui.Anime4KToggle = add<Toggle>(ui.SettingParent);
        ui.Anime4KToggle.onValueChanged += ui.OnChangedAnime4KToggle;
        ui.QRCodeButton = add<Button>(ui.SettingParent);

        CheckAR checkAR = canvas.AddComponent<CheckAR>();
        checkAR.FaceToggle = add<Toggle>(ui.SettingParent);
        checkAR.FaceToggle.onValueChanged += checkAR.ChangeActiveARGameObjects;
        checkAR.GazeFaceComponent = add<GazeFace>();
        checkAR.GazeFaceComponent.ARCamera = camera;
        canvas.AddComponent<IntentReceiver>();
        canvas.AddComponent<Reconnect>().ControlUI = ui;
        if (XRGeneralSettings.Instance != null)
        {
            // The face exists only in AR mode and is placed half a unit in front of the origin.
            add<Face>().transform.position = new Vector3(0f, 0f, 0.5f);
        }
    }
}
