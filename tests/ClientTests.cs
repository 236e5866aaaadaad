/*
 * xUnit tests drive the client through Program.Command strings against a local Server on a
 * per-instance port, pumping frames with Player.Frame and polling until a condition holds. The
 * constructor sends console output to an in-memory log, gives PlayerPrefs a fresh temporary file
 * and stores the server URL, then nulls the client assembly's non-public static fields so no state
 * survives from an earlier test. Dispose stops whichever server the test started.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MascotGirlClient.Example;
using MascotServer;
using UnityEngine;
using Xunit;

namespace MascotGirlClient.Tests;

public class ClientTests : IDisposable
{
    /// <summary>
    /// Shared counter: each instance pre-increments it, so the first test gets 55201, the next
    /// 55202, and so on.
    /// </summary>
    static int lastPort_ = 55200;
    int port_ = ++lastPort_;
    Server server_;
    StringWriter log_ = new();

    public ClientTests()
    {
        Console.SetOut(log_);
        PlayerPrefs.FilePath = Path.GetTempFileName() + ".json";
        PlayerPrefs.SetString("mascotgirl_httpUrl", $"http://localhost:{port_}/");
        // Every non-public static field in the client assembly is set to null, so static state
        // from a previous test does not carry over.
        typeof(ClientControlUI).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            .ToList().ForEach(f => f.SetValue(null, null));
    }

    public void Dispose() => server_?.Dispose();

    static ClientControlUI ui => UnityEngine.Object.FindObjectOfType<ClientControlUI>();

    static void run(params string[] lines) => Array.ForEach(lines, Program.Command);

    /// <summary>
    /// Each spin renders one frame and sleeps 10 ms before testing the condition; the result is
    /// false on timeout (10 s by default), so tests can assert either outcome.
    /// </summary>
    static bool until(Func<bool> condition, double seconds = 10) => SpinWait.SpinUntil(() =>
    {
        Player.Frame();
        Thread.Sleep(10);
        return condition();
    }, TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// The images prefix lets a test point at a folder whose pictures do not exist.
    /// </summary>
    void serve(bool remote = false, string images = "data/") =>
        server_ = new(port_, remote) { Background = images + "background.png", ForwardImage = images + "forward.png" };

    void connect(bool remote = false, string images = "data/")
    {
        serve(remote, images);
        Program.Start();
        run("connect");
        // Either player counts as connected, since local and remote setups use different ones.
        Assert.True(until(() => ui.Ffplay.IsRunning || ui.RawVideo.IsRunning));
    }

    [Fact]
    public void PanelsOpenAndCloseSettingsAreKeptAcrossARestartAndEscapeQuits()
    {
        Program.Start();
        run("settings", "ar on", "url", "anime4k on", "close", "back");
        Assert.Equal((false, false, false, 0, ClientControlUI.HTTP_URL_DEFAULT), (ui.SettingParent.activeSelf, ui.ControlParent.activeSelf,
            ui.GetComponent<CheckAR>().FaceToggle.isOn, PlayerPrefs.GetInt("mascotgirl_enableAR", 1), ui.HttpUrl));
        // The expected value is 2·tan(30°)·5 ≈ 5.7735, the height spanned by a 60° vertical view
        // at distance 5, compared to 4 decimals.
        Assert.Equal(2f * MathF.Tan(MathF.PI / 6f) * 5f, ui.RawVideo.transform.localScale.y, 4);
        // A second Start acts as a restart, so the asserts below read settings back from the
        // PlayerPrefs file.
        Program.Start();
        run("back", "back", "esc");
        Player.Frame();
        Assert.Equal((true, "", true, true), (ui.Anime4KToggle.isOn, ui.HttpUrlInputField.text, ui.ControlParent.activeSelf, Player.Quitting));
        Player.Quitting = false;
    }

    [Fact]
    public void ChatShowsTheReplyInTimeWithTheVoiceThenTheImages()
    {
        connect();
        run("send Hello there. How are you?");
        Assert.True(until(() => ui.MessageText.text.Length > 0));
        DateTime first = DateTime.Now;
        Assert.True(until(() => ui.SendMessageButton.interactable && Program.Texture(ui.ForwardQuadComponent) == "16x16"));
        // The gap from the first reply text to the forward image must fall between 1.2 and 3
        // seconds.
        Assert.InRange((DateTime.Now - first).TotalSeconds, 1.2, 3);
        Assert.Equal(("Hello there. How are you?", "64x32"), (ui.MessageText.text, Program.Texture(ui.Background)));
        // An empty send must log a response error and re-enable the button.
        run("send");
        Assert.True(until(() => log_.ToString().Contains("Error: Response error.") && ui.SendMessageButton.interactable));
    }

    [Fact]
    public void VoiceInputSendsThePhraseAndListensAgainWithoutImages()
    {
        connect(images: "missing/");
        run("voice", "say hello there");
        Assert.True(until(() => ui.MessageText.text == "hello there" && !ui.ForwardQuadComponent.GetComponent<Renderer>().enabled));
        run("say again");
        Assert.Equal(("again", "none", false), (ui.MessageInputField.text, Program.Texture(ui.Background), log_.ToString().Contains("Error")));
    }

    [Fact]
    public void RemoteStreamPlaysAtTheBuiltUrlAndUpscales()
    {
        PlayerPrefs.SetInt("mascotgirl_anime4K", 1);
        connect(remote: true);
        Assert.Equal("tcp://localhost:55009/stream", ui.Ffplay.InputPath);
        Assert.True(until(() => Program.Texture(ui.RawVideo) == "1080x1080" && Program.Texture(ui.Background) == "1080x1080"));
    }

    [Fact]
    public void ARSendsTheGazeAndShiftsTheBackgroundClampedAtMaxAngle()
    {
        serve();
        Program.Start("-ar");
        // (0, sin 45°, 0, cos 45°) is a 90° turn about Y; the gaze is expected to be logged as x =
        // -45.
        ui.Background.ARCamera.transform.rotation = new(0f, 0.70710677f, 0f, 0.70710677f);
        run("face 1 0 1");
        Assert.True(until(() => log_.ToString().Contains("gaze {\"x\":-45,\"y\":0}")));
        float edge = ui.Background.transform.position.z;
        // A far larger z must leave the background where the clamped value already put it.
        run("face 1 0 1000");
        Player.Frame();
        Assert.True(edge > 0f && edge == ui.Background.transform.position.z);
    }

    [Theory]
    [InlineData(55007, "-start_local", "", true)]
    [InlineData(55290, "mascotgirl://http://localhost:55290", "", true)]
    [InlineData(55290, "-webcam", "data/qr.png", true)]
    [InlineData(55290, "-webcam", "data/qr_foreign.png", false)]
    public void StartLocalALaunchLinkOrAQRCodeConnectsAtOnce(int port, string option, string image, bool connects)
    {
        // Fixed ports replace the counter value so the launch link and QR codes match the server.
        port_ = port;
        PlayerPrefs.DeleteKey("mascotgirl_httpUrl");
        serve();
        Program.Start(option, image);
        run("settings", image == "" ? "" : "qr");
        Assert.Equal(connects, until(() => ui?.RawVideo.IsRunning == true, 3));
    }

    [Fact]
    public void ConnectLogsAMissingServerAndReconnectWaitsForItThenReloads()
    {
        connect();
        ClientControlUI first = ui;
        server_.Dispose();
        Assert.True(until(() => ui.ConnectButton.interactable));
        run("connect");
        // With the server gone, the UI must not reload within 2 seconds.
        Assert.False(until(() => ui != first, 2));
        Assert.Contains("Error", log_.ToString());
        serve();
        Assert.True(until(() => ui != first && ui.RawVideo.IsRunning));
    }
}
