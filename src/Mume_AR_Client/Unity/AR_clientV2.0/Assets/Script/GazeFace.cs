/*
 * While running, every 0.1 seconds of real time, this takes the Face's direction as seen from the
 * camera, turns it into yaw and pitch angles in degrees, and posts them as JSON to the saved URL
 * plus "/gaze". StopMain only clears the flag, so the loop ends after its current wait.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace MascotGirlClient;

public class GazeFace : MonoBehaviour
{
    public Camera ARCamera;
    bool isRunning_;

    public void StartMain()
    {
        isRunning_ = true;
        StartCoroutine(gazeCoroutine());
    }

    public void StopMain()
    {
        isRunning_ = false;
    }

    IEnumerator gazeCoroutine()
    {
        while (isRunning_)
        {
            Face face = Face.Instance;
            if (face != null)
            {
                Vector3 v = ARCamera.transform.InverseTransformDirection(face.transform.position - ARCamera.transform.position);
                // Example: a face at direction (1, 0, 1) gives a yaw of +45; a face at (0, 1, 1)
                // gives a pitch of +45, because up counts as positive about the left axis.
                Vector2 gaze = new Vector2(Vector3.SignedAngle(Vector3.forward, new Vector3(v.x, 0f, v.z), Vector3.up),
                    Vector3.SignedAngle(Vector3.forward, new Vector3(0f, v.y, v.z), Vector3.left));
                using (UnityWebRequest request = new UnityWebRequest($"{ClientControlUI.GetSavedHttpUrl()}/gaze", "POST"))
                {
                    request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(gaze)));
                    request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                    yield return request.SendWebRequest();
                }
            }
            yield return new WaitForSecondsRealtime(0.1f);
        }
    }
}
