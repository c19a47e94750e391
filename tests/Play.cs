using System;
using System.IO;
using RunicStorage.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunicStorage.Tests
{
    /// <summary>Starts the example host in a fresh folder and plays session lines, keeping what they print.</summary>
    public sealed class Play : IDisposable
    {
        public readonly Host Host;
        public readonly Session Session;
        readonly StringWriter output = new StringWriter();

        public Play()
        {
            var folder = Path.Combine(Path.GetTempPath(), "runic-tests", Guid.NewGuid().ToString("N"));
            Host = Host.Start(new HostOptions { Folder = folder });
            Session = new Session(Host, output);
        }

        /// <summary>Plays the lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            Session.Play(lines);
            return output.ToString();
        }

        /// <summary>A world with storage ready, a forge, a core, a lectern and a shrine, and the core selected.</summary>
        public Play Built()
        {
            Run("give Stone 40", "give Bronze 40", "give SurtlingCore 20", "give FineWood 20", "wait 30",
                "place forge forge 2 0 0", "place core RS_RuneCore 0 0 3", "place lectern RS_RuneTerminal 2 0 3",
                "place shrine RS_StorageModule -2 0 3", "wait 30", "use core");
            return this;
        }

        public void Dispose() => Host.Stop();
    }
}
