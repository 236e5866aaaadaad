// Stand-in for the mascot server: it repeats the message back, voiced by a tone, and draws a plain figure.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace MascotServer;

public class Server : IDisposable
{
    const double SECONDS_PER_LETTER = 0.08;
    HttpListener listener_ = new();
    TcpListener stream_;
    CancellationTokenSource stop_ = new();
    string[] sentences_ = { };
    int given_;
    DateTime voiceEnd_;
    public string Background, ForwardImage;

    public Server(int port, bool remote)
    {
        listener_.Prefixes.Add($"http://localhost:{port}/");
        listener_.Start();
        new Thread(serveHttp).Start();
        if (remote)
        {
            stream_ = new(IPAddress.Loopback, 55009);
            stream_.Start();
            stop_.Token.Register(stream_.Stop);
            serve(() => stream_.AcceptTcpClient().GetStream(), writeVoice);
            return;
        }
        serve(() => pipe("mascot_pipe"), writeVoice);
        serve(() => pipe("mascot_image_pipe"), writeFigure);
    }

    public static void Main(string[] args)
    {
        string option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        new Server(int.Parse(option("--port") ?? "55007"), args.Contains("--remote"))
        {
            Background = option("--background"),
            ForwardImage = option("--forward_image")
        };
    }

    bool speaking => DateTime.Now < voiceEnd_;

    Stream pipe(string name)
    {
        NamedPipeServerStream pipe = new(name, PipeDirection.Out, 1);
        stop_.Token.Register(pipe.Dispose);
        pipe.WaitForConnection();
        return pipe;
    }

    void serve(Func<Stream> accept, Action<Stream> write) => new Thread(() =>
    {
        while (!stop_.IsCancellationRequested)
        {
            try
            {
                using Stream stream = accept();
                while (!stop_.IsCancellationRequested)
                {
                    write(stream);
                }
            }
            catch (Exception)
            {
            }
        }
    }).Start();

    void serveHttp()
    {
        while (listener_.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener_.GetContext();
            }
            catch (HttpListenerException)
            {
                return;
            }
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string image = path == "/background" ? Background : path == "/forward_image" ? ForwardImage : null;
            object reply = path switch
            {
                "/get_tcp_url" => stream_ == null ? new { success = true, local = true } :
                    new { success = true, local = false, protocol = "tcp", url = "/stream", port = 55009 },
                "/send_message" => new { success = send(JsonDocument.Parse(body).RootElement.GetProperty("message").GetString()) },
                "/recv_message" => recv(),
                "/gaze" => gaze(body),
                _ => null
            };
            byte[] data = File.Exists(image) ? File.ReadAllBytes(image) : reply != null ? JsonSerializer.SerializeToUtf8Bytes(reply) : null;
            context.Response.StatusCode = data == null ? 404 : 200;
            context.Response.Close(data ?? new byte[0], false);
        }
    }

    bool send(string message)
    {
        sentences_ = message.Split(". ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        given_ = 0;
        voiceEnd_ = DateTime.Now.AddSeconds(message.Trim().Length * SECONDS_PER_LETTER);
        return sentences_.Length > 0;
    }

    object recv()
    {
        given_ = Math.Min(given_ + 1, sentences_.Length);
        string text = string.Join(". ", sentences_.Take(given_));
        return new { success = given_ > 0, message = text, start = 0f, end = text.Length * SECONDS_PER_LETTER, finished = given_ == sentences_.Length };
    }

    object gaze(string body)
    {
        Console.WriteLine($"gaze {body}");
        return new { success = true };
    }

    void writeVoice(Stream stream)
    {
        stream.Write(Enumerable.Range(0, 960).SelectMany(i => BitConverter.GetBytes(speaking ? (short)(Math.Sin(i * Math.PI / 48) * 8000) : (short)0)).ToArray());
        Thread.Sleep(20);
    }

    void writeFigure(Stream stream)
    {
        byte[] frame = new byte[512 * 512 * 4];
        for (int i = 0; i < frame.Length; i++)
        {
            int x = i / 4 % 512 - 256, y = i / 2048 - 256;
            frame[i] = x * x + y * y < 40000 ? (byte)255 : (byte)0;
        }
        stream.Write(frame);
        Thread.Sleep(100);
    }

    public void Dispose()
    {
        stop_.Cancel();
        listener_.Close();
    }
}
