/*
 * When the app is opened through a link with the QR scheme, saves the rest of the link as the
 * server address, at most once per run.
 */
using UnityEngine;

namespace MascotGirlClient;

public class IntentReceiver : MonoBehaviour
{
    public static bool IsRecieved
    {
        get; private set;
    }

    private void Awake()
    {
        string url = Application.absoluteURL;
        if (!IsRecieved && url.StartsWith(ReadQRCode.SCHEME))
        {
            PlayerPrefs.SetString("mascotgirl_httpUrl", url.Substring(ReadQRCode.SCHEME.Length));
            PlayerPrefs.Save();
            IsRecieved = true;
        }
    }
}
