/*
 * A background thread connects to the named pipe "mascot_image_pipe", allowing 5 seconds, and
 * reads raw RGBA frames of Width×Height×4 bytes, keeping only the newest. Update hands that frame
 * to the texture on the main thread, so frames that arrive faster than Update are dropped. Width
 * and Height must be set before StartView.
 */
using System.IO.Pipes;
using System.Threading;
using UnityEngine;

namespace MascotGirlClient;

public class RawVideoViewer : MonoBehaviour
{
    public int Width = 512;
    public int Height = 512;
    Texture2D texture_;
    byte[] frame_;
    bool isStop_;

    public bool IsRunning
    {
        get; private set;
    }

    public void StartView()
    {
        IsRunning = true;
        texture_ = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
        new Thread(readThread) { IsBackground = true }.Start();
    }

    void readThread()
    {
        try
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "mascot_image_pipe", PipeDirection.In))
            {
                pipe.Connect(5000);
                while (!isStop_)
                {
                    byte[] frame = new byte[Width * Height * 4];
                    pipe.ReadExactly(frame);
                    frame_ = frame;
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.Log(e.Message);
        }
        // Reached after a connect timeout, a read error or a stop, so IsRunning tells callers the
        // stream has ended.
        IsRunning = false;
    }

    private void Update()
    {
        // Swapping in null means each frame is uploaded once, and a frame written by the reader
        // thread is never lost half-taken.
        byte[] frame = Interlocked.Exchange(ref frame_, null);
        if (frame != null)
        {
            texture_.LoadRawTextureData(frame);
            texture_.Apply();
            GetComponent<Renderer>().material.mainTexture = texture_;
        }
    }

    private void OnDestroy()
    {
        isStop_ = true;
    }
}
