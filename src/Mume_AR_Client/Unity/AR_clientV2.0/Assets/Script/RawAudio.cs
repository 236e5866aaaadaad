/*
 * Plays raw audio streamed over a local named pipe: a background thread turns 16-bit samples into
 * floats in a shared queue, and the audio callback drains it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using UnityEngine;

namespace MascotGirlClient;

public class RawAudio : MonoBehaviour
{
    ConcurrentQueue<float> samples_ = new ConcurrentQueue<float>();
    bool isStop_;

    public void StartPlayer()
    {
        new Thread(readThread) { IsBackground = true }.Start();
    }

    void readThread()
    {
        try
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "mascot_pipe", PipeDirection.In))
            {
                pipe.Connect(5000);
                BinaryReader reader = new BinaryReader(new BufferedStream(pipe));
                while (!isStop_)
                {
                    // Scales signed 16-bit values into [-1, 1), so 16384 becomes 0.5; end of
                    // stream or a 5-second connect timeout throws and ends the thread.
                    samples_.Enqueue(reader.ReadInt16() / 32768f);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.Log(e.Message);
        }
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        float sample = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            // One queued sample feeds every channel of a frame; an empty queue yields 0, giving
            // silence.
            if (i % channels == 0)
            {
                samples_.TryDequeue(out sample);
            }
            data[i] = sample;
        }
    }

    private void OnDestroy()
    {
        isStop_ = true;
    }
}
