// Stand-in for the outside HTTP servers: command-line start (`Servers [--port N]`), runs until Ctrl+C.
using System;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            var host = Host.Start(port);
            Console.WriteLine("listening on " + host.BaseUrl);
            Console.WriteLine("  text generation   POST " + host.GenerateUrl);
            Console.WriteLine("  chat completions  POST " + host.ChatUrl);
            Console.WriteLine("  text to speech    POST " + host.SpeechUrl);
            Console.WriteLine("  speech to text    POST " + host.TranscribeUrl);
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.Wait();
            host.Stop();
            return 0;
        }
    }
}
