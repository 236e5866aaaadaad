/*
 * Keeps a quad in front of the AR camera, sized to fill the view, puts a background image fetched
 * from the server on it, and slides it opposite the tracked face for a parallax effect. Start
 * places the quad at the camera-relative offset Position. GetBackGround starts a coroutine that
 * downloads "/background" and either uses the image directly or upscales it into a render texture.
 * Update resizes the quad every frame and, when AR is enabled and a Face exists, shifts it by the
 * face's clamped viewing angles. OnDestroy releases the render texture.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace MascotGirlClient
{
    public class BackGroundQuad : MonoBehaviour
    {
        public Camera ARCamera;
        public Vector3 Position;
        /// <summary>
        /// Angle in degrees at which the face offset stops growing; it is also the divisor in the
        /// offset formula, so it must not be zero.
        /// </summary>
        public float MaxAngle = 45f;
        /// <summary>
        /// Multiplier over the size that exactly fills the view. The extra (Scale - 1) is the
        /// margin the quad can slide through: at 1.375 it can move 18.75% of the view height each
        /// way.
        /// </summary>
        public float Scale = 1.375f;
        /// <summary>
        /// Created on the first download and reused by later downloads, then destroyed in
        /// OnDestroy.
        /// </summary>
        RenderTexture renderTexture_;
        float baseScale_;

        private void Start()
        {
            transform.position = ARCamera.transform.position + ARCamera.transform.rotation * Position;
        }

        public void GetBackGround()
        {
            StartCoroutine(getBackGroundCoroutine());
        }

        IEnumerator getBackGroundCoroutine()
        {
            if (renderTexture_ == null)
            {
                // Square with a side equal to the screen height at creation time; later screen
                // size changes do not resize it.
                renderTexture_ = new RenderTexture(Screen.height, Screen.height, 0);
            }
            // Same normalisation as ClientControlUI.GetSavedHttpUrl: an empty value falls back to
            // the default, and one trailing slash is removed so the joined path has no "//".
            string httpUrl = PlayerPrefs.GetString("mascotgirl_httpUrl",
                ClientControlUI.HTTP_URL_DEFAULT);
            if (string.IsNullOrEmpty(httpUrl))
            {
                httpUrl = ClientControlUI.HTTP_URL_DEFAULT;
            }
            if (httpUrl[httpUrl.Length - 1] == '/')
            {
                httpUrl = httpUrl.Remove(httpUrl.Length - 1);
            }
            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture($"{httpUrl}/background"))
            {
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError)
                {
                    // A 404 means the server has no background, so it is not logged and the
                    // current texture stays.
                    if (request.responseCode != 404)
                    {
                        Debug.LogError(request.error);
                    }
                }
                else
                {
                    DownloadHandlerTexture downloadHandler = (DownloadHandlerTexture)request.downloadHandler;
                    while (!downloadHandler.isDone)
                    {
                        yield return null;
                    }

                    Texture2D backgroundTexture = downloadHandler.texture;
                    // Upscales only when the image is shorter than the screen and the Anime4K
                    // preference is on; otherwise the downloaded texture is shown as is.
                    if (Screen.height > backgroundTexture.height &&
                        PlayerPrefs.GetInt("mascotgirl_anime4K", 0) != 0)
                    {
                        uAnime4K.ImageFilter.Upscale_A_Fast(backgroundTexture, renderTexture_);
                        GetComponent<Renderer>().material.mainTexture = renderTexture_;
                    }
                    else
                    {
                        GetComponent<Renderer>().material.mainTexture = backgroundTexture;
                    }
                }
            }
        }

        private void Update()
        {
            // View height at the quad's distance, 2·d·tan(fov/2); e.g. fov 60° at 10 units gives
            // about 11.55.
            baseScale_ = (Mathf.Tan(ARCamera.fieldOfView * Mathf.Deg2Rad * 0.5f) *
                (transform.position - ARCamera.transform.position).magnitude * 2f);
            transform.localScale = baseScale_ * Scale * Vector3.one;

            Face face = Face.Instance;
            // With no face, or with AR switched off, the quad stays where it was last placed.
            if (face == null || PlayerPrefs.GetInt("mascotgirl_enableAR", 1) == 0)
            {
                return;
            }
            // Direction to the face expressed in the camera's local axes.
            Vector3 v = ARCamera.transform.InverseTransformDirection(face.transform.position - ARCamera.transform.position);

            Vector3 vy = new Vector3(0f, v.y, v.z);
            // Projected onto the camera's vertical plane; with the axis Vector3.left, a face above
            // the view axis gives a positive angle.
            float angley = Vector3.SignedAngle(Vector3.forward, vy, Vector3.left);
            if (angley > MaxAngle)
            {
                angley = MaxAngle;
            }
            if (angley < -MaxAngle)
            {
                angley = -MaxAngle;
            }
            // Maps ±MaxAngle linearly to ± half the margin. With baseScale_ 10 and Scale 1.375, a
            // 45° face gives 45·3.75·0.5/45 = 1.875, which puts the quad's edge exactly on the
            // view edge, so the view stays covered.
            float y = angley * (baseScale_ * Scale - baseScale_) * 0.5f / MaxAngle;

            Vector3 vx = new Vector3(v.x, 0f, v.z);
            // Horizontal counterpart: with the axis Vector3.up, a face to the camera's right gives
            // a positive angle.
            float anglex = Vector3.SignedAngle(Vector3.forward, vx, Vector3.up);
            if (anglex > MaxAngle)
            {
                anglex = MaxAngle;
            }
            if (anglex < -MaxAngle)
            {
                anglex = -MaxAngle;
            }
            float x = anglex * (baseScale_ * Scale - baseScale_) * 0.5f / MaxAngle;

            transform.position = (ARCamera.transform.position +
                ARCamera.transform.rotation * (Position + new Vector3(x, y, 0f)));
        }

        private void OnDestroy()
        {
            if (renderTexture_ != null)
            {
                Destroy(renderTexture_);
                renderTexture_ = null;
            }
        }
    }
}
