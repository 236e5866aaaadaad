/*
 * Downloads an image from the saved server address plus "/forward_image" and shows it as this
 * object's texture, keeping the renderer visible only while the latest request succeeded.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace MascotGirlClient;

public class ForwardQuad : MonoBehaviour
{
    public void GetForwardImage()
    {
        StartCoroutine(getForwardImageCoroutine());
    }

    IEnumerator getForwardImageCoroutine()
    {
        using (UnityWebRequest request = UnityWebRequestTexture.GetTexture($"{ClientControlUI.GetSavedHttpUrl()}/forward_image"))
        {
            yield return request.SendWebRequest();
            Renderer forwardRenderer = GetComponent<Renderer>();
            // A 404 hides the quad silently, as no image is available; other failures also hide it
            // but log the error.
            forwardRenderer.enabled = request.result == UnityWebRequest.Result.Success;
            if (forwardRenderer.enabled)
            {
                forwardRenderer.material.mainTexture = ((DownloadHandlerTexture)request.downloadHandler).texture;
            }
            else if (request.responseCode != 404)
            {
                Debug.LogError(request.error);
            }
        }
    }
}
