/*
 * The start: `RunicStorage.Example [session-file] [--folder DIR] [--host PORT | --join ADDRESS:PORT]
 * [--dedicated] [--public] [--character NAME] [--language NAME]`. Starts the stand-in game with the plug-in loaded
 * and plays the session file (sample.session by default), printing what it asks to print.
 */
using System;
using System.IO;

namespace RunicStorage.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new HostOptions { Echo = true };
            string file = Path.Combine(AppContext.BaseDirectory, "sample.session");
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--folder": options.Folder = args[++i]; break;
                    case "--host": options.Port = int.Parse(args[++i]); break;
                    case "--join":
                        var parts = args[++i].Split(':');
                        options.Join = parts[0]; options.Port = int.Parse(parts[1]); break;
                    case "--dedicated": options.Dedicated = true; break;
                    case "--public": options.Public = true; break;
                    case "--character": options.Character = args[++i]; break;
                    case "--language": options.Language = args[++i]; break;
                    default: file = args[i]; break;
                }
            var host = Host.Start(options);
            if (host.ListenPort > 0) System.Console.WriteLine("Listening on 127.0.0.1:" + host.ListenPort);
            try { new Session(host, System.Console.Out).Play(File.ReadAllLines(file)); }
            finally { host.Stop(); }
            return 0;
        }
    }
}
