/*
 * Notices when a connected stream has stopped, polls the server once a second until it answers,
 * then reloads the client scene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace MascotGirlClient;

public class Reconnect : MonoBehaviour
{
    public ClientControlUI ControlUI;
    bool isWaiting_;

    public static bool CanConnect
    {
        get; set;
    }

    private void Update()
    {
        // Runs when the client is marked connected but both video players have stopped; isWaiting_
        // keeps a second poll loop from starting.
        if (!isWaiting_ && ControlUI.IsConnect && !ControlUI.Ffplay.IsRunning && !ControlUI.RawVideo.IsRunning)
        {
            isWaiting_ = true;
            StartCoroutine(waitServerCoroutine());
        }
    }

    IEnumerator waitServerCoroutine()
    {
        string httpUrl = ControlUI.HttpUrl == "" ? ClientControlUI.HTTP_URL_DEFAULT : ControlUI.HttpUrl;
        UnityWebRequest.Result result = UnityWebRequest.Result.ConnectionError;
        // Only connection errors keep the loop going; any reply, even an HTTP error status, counts
        // as the server being back.
        while (result == UnityWebRequest.Result.ConnectionError)
        {
            yield return new WaitForSecondsRealtime(1f);
            using (UnityWebRequest request = new UnityWebRequest(httpUrl, "GET"))
            {
                yield return request.SendWebRequest();
                result = request.result;
            }
        }
        CanConnect = true;
        SceneManager.LoadScene("Client");
    }
}
