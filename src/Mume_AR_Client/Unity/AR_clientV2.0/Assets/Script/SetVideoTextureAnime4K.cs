/*
 * Picks each frame between the raw video texture and an Anime4K-upscaled copy for this object's
 * material.
 */
using FfmpegUnity;
using UnityEngine;

namespace MascotGirlClient;

public class SetVideoTextureAnime4K : MonoBehaviour
{
    public FfplayCommand Ffplay;
    RenderTexture renderTexture_;

    private void Update()
    {
        Texture2D videoTexture = Ffplay.VideoTexture;
        // Upscales only when the screen is taller than the video and the setting is on; a
        // 720-pixel video on a 1080-pixel screen fills a 1080x1080 texture.
        if (Screen.height > videoTexture.height &&
            PlayerPrefs.GetInt("mascotgirl_anime4K", 0) != 0)
        {
            if (renderTexture_ == null)
            {
                renderTexture_ = new RenderTexture(Screen.height, Screen.height, 0);
            }
            uAnime4K.ImageFilter.Upscale_A_Fast(videoTexture, renderTexture_);
            GetComponent<Renderer>().material.mainTexture = renderTexture_;
        }
        else
        {
            GetComponent<Renderer>().material.mainTexture = videoTexture;
        }
    }
}
