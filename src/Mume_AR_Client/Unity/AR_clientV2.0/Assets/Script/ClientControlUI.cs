/*
 * Drives the client UI: connects to the HTTP server, starts playback, sends chat messages and
 * reveals each reply in time with its speech audio. getVideoUrlAndPlay asks "/get_tcp_url" and
 * picks raw local playback or an ffplay stream. sendMessage posts to "/send_message", polls
 * "/recv_message" until the reply is finished, then waits for Update to finish typing it. The
 * reveal is gated: polling sets audioWait_, AudioDetect clears it when ClientControlCheckAudio
 * hears sound, and Update then paces the characters over the reply's duration. A
 * DictationRecognizer feeds voice input into sendMessage and is restarted after each reply.
 */
using FfmpegUnity;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityCommandLineParser;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Windows.Speech;

namespace MascotGirlClient
{
    public class ClientControlUI : MonoBehaviour
    {
        public const string HTTP_URL_DEFAULT = "http://localhost:55007";
        public string HttpUrl = HTTP_URL_DEFAULT;

        public GameObject ControlParent;
        public Button ConnectButton;
        public TMP_InputField MessageInputField;
        public Button SendMessageButton;
        public Button VoiceInputButton;
        public TMP_Text MessageText;
        public Button SettingOpenButton;
        public GameObject SettingParent;
        public TMP_InputField HttpUrlInputField;
        public Toggle Anime4KToggle;
        public Button QRCodeButton;

        public BackGroundQuad Background;
        public FfplayCommand Ffplay;
        public RawVideoViewer RawVideo;
        public RawAudio RawAudioComponent;
        public SetVideoTextureAnime4K SetVideoTexture;
        public ForwardQuad ForwardQuadComponent;

        /// <summary>
        /// Static, so it keeps its value across scene loads. The "start_local" command line handler
        /// sets it, connects at once if an instance already exists, and Start checks it for
        /// instances created later.
        /// </summary>
        static bool startLocal_ = false;
        string message_;
        float messageStartTime_;
        float messageEndTime_;
        bool audioWait_;
        bool audioDetect_;
        /// <summary>
        /// Starts true so the first dictation result is accepted. It is false from the start of
        /// sendMessage until Update has shown the whole reply.
        /// </summary>
        bool textFinished_ = true;
        bool isVoiceInput_;
        int prevMessageLength_;
        bool isLocal_;
        float startTime_;

        /// <summary>
        /// Number of text elements of message_ currently shown.
        /// </summary>
        int messageViewCount_;
        DictationRecognizer dictationRecognizer_;

        public bool IsAudioWait
        {
            get {
                return audioWait_;
            }
        }

        public bool IsConnect
        {
            get; private set;
        }

        [CommandLineCommand("start_local")]
        static void startLocalStatic()
        {
            startLocal_ = true;
            ClientControlUI instance = FindObjectOfType<ClientControlUI>();
            if (instance != null)
            {
                instance.HttpUrl = HTTP_URL_DEFAULT;
                instance.OnClickConnectButton();
            }
        }

        /// <summary>
        /// JSON shapes for JsonUtility; field names must match the server's keys exactly.
        /// </summary>
        [System.Serializable]
        class SendMessageRequest
        {
            public string message;
        }

        [System.Serializable]
        class SendMessageResponse
        {
            public bool success;
        }

        [System.Serializable]
        class RecvMessageResponse
        {
            public bool success;
            public string message;
            public float start;
            public float end;
            public bool finished;
        }

        [System.Serializable]
        class GetTcpUrlResponse
        {
            public bool success;
            public bool local;
            public string protocol;
            public string url;
            public int port;
        }

        public void OnClickBackPanel()
        {
            ControlParent.SetActive(!ControlParent.activeSelf);
        }

        public void OnClickSettingOpenButton()
        {
            SettingParent.SetActive(true);
        }

        public void OnClickSettingPanel()
        {
            SettingParent.SetActive(false);
        }

        void dictationRecognizerInit()
        {
            dictationRecognizer_ = new DictationRecognizer(ConfidenceLevel.High);
            dictationRecognizer_.DictationResult += (text, confidence) =>
            {
                // Dictation results that arrive while a reply is in progress are dropped.
                // Otherwise the text is sent and recognition stops until the reply is done.
                if (!textFinished_)
                {
                    return;
                }
                MessageInputField.text = text;
                StartCoroutine(sendMessage(text, true));
                dictationRecognizer_.Stop();
            };
        }

        private void Start()
        {
            startTime_ = Time.time;
            Anime4KToggle.isOn = PlayerPrefs.GetInt("mascotgirl_anime4K", 0) != 0;

            if (!SceneManager.GetSceneByName("ReadQRCode").IsValid())
            {
                QRCodeButton.gameObject.SetActive(false);
            }

            if (startLocal_)
            {
                HttpUrl = HTTP_URL_DEFAULT;
                OnClickConnectButton();
            }
            else
            {
                HttpUrl = PlayerPrefs.GetString("mascotgirl_httpUrl", HTTP_URL_DEFAULT);
                HttpUrlInputField.text = HttpUrl;

                // Connects automatically when a URL has just arrived by QR scan or intent, or when
                // a reconnect is allowed.
                if (ReadQRCode.IsCaptured || IntentReceiver.IsRecieved || Reconnect.CanConnect)
                {
                    OnClickConnectButton();
                }
            }

            dictationRecognizerInit();
        }

        public void OnClickConnectButton() {
            StartCoroutine(getVideoUrlAndPlay());
        }

        IEnumerator getVideoUrlAndPlay() {
            // The background is fetched alongside the connection; it reads the saved URL from
            // PlayerPrefs, not HttpUrl.
            Background.GetBackGround();

            string httpUrl = HttpUrl;
            if (string.IsNullOrEmpty(httpUrl))
            {
                httpUrl = HTTP_URL_DEFAULT;
            }
            if (httpUrl[httpUrl.Length - 1] == '/')
            {
                httpUrl = httpUrl.Remove(httpUrl.Length - 1);
            }
            using (UnityWebRequest request = new UnityWebRequest($"{httpUrl}/get_tcp_url", "GET"))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogError(request.error);
                    yield break;
                }
                var responseData = JsonUtility.FromJson<GetTcpUrlResponse>(request.downloadHandler.text);
                isLocal_ = responseData.local;
                // Local mode plays through RawAudio and RawVideoViewer with the Anime4K texture
                // setter off; otherwise ffplay plays the stream with it on.
                if (isLocal_)
                {
                    RawAudioComponent.StartPlayer();
                    RawVideo.StartView();
                    SetVideoTexture.enabled = false;
                }
                else
                {
                    SetVideoTexture.enabled = true;
                    if (responseData.port == 0)
                    {
                        Ffplay.InputPath = responseData.url;
                    }
                    else
                    {
                        string ip = httpUrl.Replace("http://", "").Replace("https://", "").Split('/')[0].Split(':')[0];
                        Ffplay.InputPath = responseData.protocol + "://" + ip + ":" + responseData.port + responseData.url;
                    }
                    Ffplay.Play();
                }
                // Set only after a successful response; failures end the coroutine first.
                IsConnect = true;
            }
        }

        void changeInteractables(bool val)
        {
            MessageInputField.interactable = val;
            SendMessageButton.interactable = val;
            VoiceInputButton.interactable = val;
            SettingOpenButton.interactable = val;
        }

        IEnumerator sendMessage(string message, bool isVoiceInput)
        {
            // Makes the dictation handler ignore results, and disables the inputs, for the whole
            // exchange.
            textFinished_ = false;
            changeInteractables(false);

            string httpUrl = HttpUrl;
            if (string.IsNullOrEmpty(httpUrl))
            {
                httpUrl = HTTP_URL_DEFAULT;
            }
            if (httpUrl[httpUrl.Length - 1] == '/')
            {
                httpUrl = httpUrl.Remove(httpUrl.Length - 1);
            }
            SendMessageRequest sendMessageRequestData = new SendMessageRequest();
            sendMessageRequestData.message = message;
            string json = JsonUtility.ToJson(sendMessageRequestData);
            using (UnityWebRequest request = new UnityWebRequest($"{httpUrl}/send_message", "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                yield return request.SendWebRequest();
                // Request failures and success=false log, re-enable the inputs and end without
                // polling.
                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogError(request.error);
                    changeInteractables(true);
                    yield break;
                }
                var responseData = JsonUtility.FromJson<SendMessageResponse>(request.downloadHandler.text);
                if (!responseData.success)
                {
                    Debug.LogError("Response error.");
                    changeInteractables(true);
                    yield break;
                }
            }

            bool finished = false;
            bool first = true;
            // Polls every 50 ms of real time until the server reports finished; each successful
            // poll replaces message_ and the duration.
            while (!finished)
            {
                using (UnityWebRequest request = new UnityWebRequest($"{httpUrl}/recv_message", "GET"))
                {
                    request.downloadHandler = new DownloadHandlerBuffer();
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.ConnectionError ||
                        request.result == UnityWebRequest.Result.ProtocolError)
                    {
                        Debug.LogError(request.error);
                        changeInteractables(true);
                        yield break;
                    }
                    var responseData = JsonUtility.FromJson<RecvMessageResponse>(request.downloadHandler.text);
                    if (responseData.success)
                    {
                        // On the first successful poll, the reveal state is reset and audioWait_
                        // is armed, so Update shows nothing until audio is heard.
                        if (first)
                        {
                            MessageText.text = "";
                            audioWait_ = true;
                            audioDetect_ = false;
                            messageStartTime_ = 0;
                            prevMessageLength_ = 0;
                            first = false;
                        }
                        // Duration of the reply (end minus start); Update spreads the text over
                        // it.
                        messageEndTime_ = responseData.end - responseData.start;
                        message_ = responseData.message;
                        // Attaches the audio detector to whichever source is playing — the ffplay
                        // audio object remotely or RawAudio locally — adding it only once.
                        if (!isLocal_)
                        {
                            FfplayAudio audio = FindObjectOfType<FfplayAudio>();
                            if (audio.GetComponent<ClientControlCheckAudio>() == null)
                            {
                                audio.gameObject.AddComponent<ClientControlCheckAudio>().ControlUI = this;
                            }
                        }
                        else
                        {
                            if (RawAudioComponent.GetComponent<ClientControlCheckAudio>() == null)
                            {
                                RawAudioComponent.gameObject.AddComponent<ClientControlCheckAudio>().ControlUI = this;
                            }
                        }
                    }
                    finished = responseData.finished;

                    if (!finished)
                    {
                        yield return new WaitForSecondsRealtime(0.05f);
                    }
                }
            }
            textFinished_ = false;

            // Waits for Update to set textFinished_ after the full message is on screen.
            while (!textFinished_)
            {
                yield return null;
            }

            ForwardQuadComponent.GetForwardImage();

            MessageInputField.text = "";
            if (!isVoiceInput)
            {
                changeInteractables(true);
            }
            else
            {
                // In voice mode the inputs stay disabled and dictation restarts to listen for the
                // next utterance.
                if (dictationRecognizer_.Status != SpeechSystemStatus.Running)
                {
                    changeInteractables(false);
                    dictationRecognizer_.Start();
                }
            }
        }

        public void OnClickSendMessageButton()
        {
            isVoiceInput_ = false;
            StartCoroutine(sendMessage(MessageInputField.text, false));
        }

        public void OnClickVoiceInputButton()
        {
            changeInteractables(false);
            isVoiceInput_ = true;
            dictationRecognizer_.Start();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Application.Quit();
                return;
            }

            // Connect is enabled only while neither player is running.
            ConnectButton.interactable = !Ffplay.IsRunning && !RawVideo.IsRunning;

            // The reveal runs only after audio has been detected for the current reply.
            if (!audioWait_ && !string.IsNullOrEmpty(message_))
            {
                if (audioDetect_)
                {
                    // messageStartTime_ was reset to 0 by the first poll, so this sets the reveal
                    // clock to start at audio onset.
                    messageStartTime_ += Time.time;
                    messageViewCount_ = 0;
                    audioDetect_ = false;
                }

                // Counting text elements keeps surrogate pairs and combining marks from being
                // split.
                var info = new StringInfo(message_);
                int diff = info.LengthInTextElements - messageViewCount_;
                float rest = messageEndTime_ - (Time.time - messageStartTime_);
                // Brings the shown count up to length·elapsed/duration. With 20 elements, duration
                // 4 and 1 s elapsed: rest 3, viewCount = 20 − 20·3/4 = 5.
                int viewCount = (int)(diff - info.LengthInTextElements * rest / messageEndTime_);
                // Past the duration, everything is shown.
                if (rest < 0)
                {
                    messageViewCount_ = info.LengthInTextElements;
                }
                if (viewCount > 0)
                {
                    messageViewCount_ += viewCount;
                }
                if (messageViewCount_ > info.LengthInTextElements)
                {
                    messageViewCount_ = info.LengthInTextElements;
                }

                if (messageViewCount_ < info.LengthInTextElements)
                {
                    MessageText.text = info.SubstringByTextElements(0, messageViewCount_);
                    prevMessageLength_ = messageViewCount_;
                }
                else
                {
                    MessageText.text = message_;
                    prevMessageLength_ = info.LengthInTextElements;
                    textFinished_ = true;
                }

                // In voice mode, dictation restarts once the reply has been fully shown.
                if (isVoiceInput_ && textFinished_ && dictationRecognizer_.Status != SpeechSystemStatus.Running)
                {
                    dictationRecognizer_.Start();
                }
            }
        }

        /// <summary>
        /// Called from the audio callback; only the first detection after audioWait_ is armed has
        /// an effect.
        /// </summary>
        public void AudioDetect() {
            if (audioWait_)
            {
                audioWait_ = false;
                audioDetect_ = true;
            }
        }

        public void OnChangedHttpUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                HttpUrl = HTTP_URL_DEFAULT;
            }
            else
            {
                HttpUrl = url;
            }

            // Saves the raw text, even when empty; readers of the preference fall back to the
            // default on empty.
            PlayerPrefs.SetString("mascotgirl_httpUrl", url);
            PlayerPrefs.Save();
        }

        public void OnChangedAnime4KToggle(bool val)
        {
            PlayerPrefs.SetInt("mascotgirl_anime4K", val ? 1 : 0);
            PlayerPrefs.Save();
        }

        public void OnClickedReadQRCodeButton()
        {
            // The saved URL is cleared before the QR scene loads, and reconnecting is disallowed.
            PlayerPrefs.DeleteKey("mascotgirl_httpUrl");
            PlayerPrefs.Save();

            Reconnect.CanConnect = false;
            SceneManager.LoadScene("ReadQRCode");
        }

        /// <summary>
        /// Returns the saved URL with the same empty-value fallback and trailing-slash trimming
        /// that the coroutines apply.
        /// </summary>
        public static string GetSavedHttpUrl()
        {
            string httpUrl = PlayerPrefs.GetString("mascotgirl_httpUrl", HTTP_URL_DEFAULT);
            httpUrl = string.IsNullOrEmpty(httpUrl) ? HTTP_URL_DEFAULT : httpUrl;
            return httpUrl[httpUrl.Length - 1] == '/' ? httpUrl.Remove(httpUrl.Length - 1) : httpUrl;
        }

        private void OnDestroy()
        {
        }
    }
}
