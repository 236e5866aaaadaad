/*
 * Scans camera frames for a QR code carrying the app scheme, saves the text after the scheme as
 * the server address, then stops the camera and opens the client scene.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using ZXing;

namespace MascotGirlClient;

public class ReadQRCode : MonoBehaviour
{
    public const string SCHEME = "mascotgirl://";
    WebCamTexture webCamTexture_;
    BarcodeReaderGeneric reader_ = new BarcodeReaderGeneric();

    public static bool IsCaptured
    {
        get; private set;
    }

    private void Start()
    {
        IsCaptured = false;
        webCamTexture_ = new WebCamTexture();
        webCamTexture_.Play();
    }

    private void Update()
    {
        // Each frame copies the camera pixels as RGBA bytes so the decoder can read them with the
        // frame's width and height.
        byte[] pixels = MemoryMarshal.AsBytes<Color32>(webCamTexture_.GetPixels32()).ToArray();
        Result result = reader_.Decode(pixels, webCamTexture_.width, webCamTexture_.height,
            RGBLuminanceSource.BitmapFormat.RGBA32);
        if (result != null && result.Text.StartsWith(SCHEME))
        {
            PlayerPrefs.SetString("mascotgirl_httpUrl", result.Text.Substring(SCHEME.Length));
            PlayerPrefs.Save();
            IsCaptured = true;
            webCamTexture_.Stop();
            SceneManager.LoadScene("Client");
        }
    }
}
