/*
 * Runs in Unity's audio filter callback: while ControlUI waits for speech, it averages the
 * buffer's absolute sample values and calls AudioDetect once that mean exceeds 0.01.
 */
using UnityEngine;

namespace MascotGirlClient
{
    public class ClientControlCheckAudio : MonoBehaviour
    {
        public ClientControlUI ControlUI { get; set; }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (ControlUI.IsAudioWait)
            {
                float amp = 0f;
                foreach (float value in data)
                {
                    amp += Mathf.Abs(value);
                }
                if (amp / data.Length > 0.01f)
                {
                    ControlUI.AudioDetect();
                }
            }
        }
    }
}
