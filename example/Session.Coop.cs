/*
 * Session actions for co-op: games started as host (--host PORT, --dedicated) or joined to one
 * (--join 127.0.0.1:PORT) wait for each other with bounded frame counts, and a joined game may stop
 * in the middle of a transfer.
 *   await peers N               (host) until N joined games are connected with their characters
 *   await ready                 until the host has confirmed this player's private storage channel
 *   await message TEXT          until a message shown since the last one awaited contains TEXT
 *   await dialog TEXT           until the storage dialog shows TEXT
 *   await signal NAME           until another game has signalled NAME
 *   signal NAME                 tells the other games NAME (a file in the parent of --folder)
 *   near LABEL PREFAB           labels the nearest piece of that prefab, waiting until one stands ready
 *   stop save|lost|applied      (joined) the game stops during its next transfer: before the character
 *                               is saved (the process ends); after it, with the transfer lost on its way
 *                               to the host, or after the host applied it, with the confirmation lost on
 *                               its way back (the connection to the host ends, the session goes on)
 *   tag X Y LENGTH              writes LENGTH letters of random words into the custom data of the bag item at X Y
 *                               (as other mods keep data on items), to make a large storage message
 *   traffic                     prints the storage messages this joined game sent and received: size,
 *                               size on the wire, fragments
 * Waits give up after Bound frames (about 8 s of a networked game) and end the session with an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace RunicStorage.Example
{
    public sealed partial class Session
    {
        const int Bound = 900;

        int messagesAwaited;

        static readonly Type Duo = typeof(RunicNode).Assembly.GetType("RunicStorage.Friends.Duo");

        static object Internal(Type type, object target, string name)
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            var property = type.GetProperty(name, any);
            return property != null ? property.GetValue(target) : type.GetField(name, any).GetValue(target);
        }

        /// <summary>Runs frames until done() holds, at most Bound of them.</summary>
        void Until(string what, Func<bool> done)
        {
            for (int frame = 0; !done(); frame++)
            {
                if (frame >= Bound) throw new TimeoutException("Timed out waiting for " + what);
                host.Frames(1);
            }
        }

        string SignalPath(string name) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(host.Options.Folder)), "signal-" + name);

        void DoSignal(string[] a) => File.WriteAllText(SignalPath(a[0]), host.Options.Character);

        void DoAwait(string[] a)
        {
            var text = string.Join(" ", a.Skip(1));
            switch (a[0])
            {
                case "peers":
                    Until(text + " peers", () => ZNet.instance.GetPeers().Count(p => p.IsReady() && !p.m_characterID.IsNone()) >= int.Parse(a[1]));
                    break;
                case "ready":
                    Until("the host's storage", () => (bool)Internal(Duo, null, "LocalReady"));
                    break;
                case "message":
                    var history = MessageHud.instance.History;
                    Until("message " + text, () => history.Skip(messagesAwaited).Any(m => m.Text.Contains(text)));
                    messagesAwaited = history.FindIndex(messagesAwaited, m => m.Text.Contains(text)) + 1;
                    break;
                case "dialog":
                    Until("dialog " + text, () => Live<RectTransform>().Where(r => r.name == "RunicStorage")
                        .SelectMany(c => c.GetComponentsInChildren<TMP_Text>(false)).Any(t => t.text.Contains(text)));
                    break;
                case "signal":
                    Until("signal " + text, () => File.Exists(SignalPath(text)));
                    break;
                default: throw new ArgumentException("Nothing to await called " + a[0]);
            }
        }

        /// <summary>Prints the storage messages of one direction: whole size, size on the wire, fragments.</summary>
        void PrintTraffic(string direction, List<(int Size, int Wire, int Offset)> fragments)
        {
            for (int i = 0; i < fragments.Count; i++)
            {
                if (fragments[i].Offset != 0) continue;
                int count = 1;
                while (i + count < fragments.Count && fragments[i + count].Offset != 0) count++;
                output.WriteLine($"traffic {direction} {fragments[i].Size} bytes as {fragments[i].Wire} in {count} fragment{(count > 1 ? "s" : "")}");
            }
        }

        void DoTraffic(string[] a)
        {
            var link = host.Link ?? throw new InvalidOperationException("Not a joined game.");
            PrintTraffic("sent", link.Sent);
            PrintTraffic("received", link.Received);
        }

        void DoTag(string[] a)
        {
            var item = Me.GetInventory().GetItemAt(int.Parse(a[0]), int.Parse(a[1])) ?? throw new ArgumentException("No bag item at " + a[0] + " " + a[1]);
            int length = int.Parse(a[2]);
            var random = new System.Random(length);
            const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Random words of six letters and a letter four times: text that compresses only a little.
            var text = new System.Text.StringBuilder();
            while (text.Length < length)
            {
                for (int i = 0; i < 6; i++) text.Append(letters[random.Next(letters.Length)]);
                text.Append(letters[random.Next(letters.Length)], 4);
            }
            item.m_customData["Inscription"] = text.ToString(0, length);
        }

        void DoStop(string[] a)
        {
            var watch = new GameObject("TransferStop").AddComponent<TransferStop>();
            watch.When = Enum.Parse<TransferStop.Stage>(a[0], true);
            watch.Link = host.Link ?? throw new InvalidOperationException("Not a joined game.");
            watch.Output = output;
        }

        void DoNear(string[] a)
        {
            int hash = a[1].GetStableHashCode();
            GameObject Nearest() => Live<ZNetView>().Where(v => v.GetZDO() != null && v.GetZDO().GetPrefab() == hash
                    && (!v.GetComponent<RunicNode>() || (bool)Internal(typeof(RunicNode), v.GetComponent<RunicNode>(), "Valid")))
                .OrderBy(v => Vector3.Distance(v.transform.position, Me.transform.position)).Select(v => v.gameObject).FirstOrDefault();
            Until("a piece " + a[1], () => Nearest());
            Labels[a[0]] = Nearest();
        }
    }

    /// <summary>
    /// Stops the joined game during its next transfer, watching every frame for the transfer's receipt
    /// (the .wait file written when the transfer is submitted, one frame before the character is saved
    /// and the transfer sent): at once (before the save, as a game that crashes), or by cutting the
    /// connection once the transfer was lost on its way out or the host's answer on its way back.
    /// </summary>
    public sealed class TransferStop : MonoBehaviour
    {
        public enum Stage { Save, Lost, Applied }

        public Stage When;
        public ServerLink Link;
        public TextWriter Output;
        bool armed;

        void Update()
        {
            if (!armed)
            {
                var save = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
                if (!Directory.Exists(save) || !Directory.EnumerateFiles(save, "*.wait", SearchOption.AllDirectories).Any()) return;
                armed = true;
                if (When == Stage.Save)
                {
                    Output.Flush();
                    System.Console.Out.Flush();
                    Environment.Exit(0);
                }
                if (When == Stage.Lost) Link.LoseSent = true;
                else Link.LoseReceived = true;
            }
            if (Link.LostSent > 0 || Link.LostReceived > 0)
            {
                Link.Close();
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// A joined game's connection to its host (the host's part: the game hands ZNet a socket). It counts
    /// the storage channel's fragments each way and can lose what goes out or what comes in,
    /// as a failing network does.
    /// </summary>
    public sealed class ServerLink : ISocket
    {
        static readonly int ToHost = "Runic.Friends.4.Host".GetStableHashCode(), ToPlayer = "Runic.Friends.4.Player".GetStableHashCode();

        readonly ISocket socket;
        /// <summary>Storage fragments sent and received: (whole message size, size on the wire, offset).</summary>
        public readonly List<(int Size, int Wire, int Offset)> Sent = new List<(int, int, int)>(), Received = new List<(int, int, int)>();
        public bool LoseSent, LoseReceived;
        public int LostSent, LostReceived;

        public ServerLink(ISocket socket) => this.socket = socket;

        /// <summary>The storage fragment header of an rpc package, or null for other calls.</summary>
        static (int, int, int)? Fragment(ZPackage pkg, int channel)
        {
            var copy = new ZPackage(pkg.GetArray());
            if (copy.ReadInt() != channel) return null;
            var fragment = copy.ReadPackage();
            return (fragment.ReadInt(), fragment.ReadInt(), fragment.ReadInt());
        }

        public bool IsConnected() => socket.IsConnected();

        public void Send(ZPackage pkg)
        {
            var fragment = Fragment(pkg, ToHost);
            if (fragment != null && LoseSent) { LostSent++; return; }
            if (fragment != null) Sent.Add(fragment.Value);
            socket.Send(pkg);
        }

        public ZPackage Recv()
        {
            for (var pkg = socket.Recv(); pkg != null; pkg = socket.Recv())
            {
                var fragment = Fragment(pkg, ToPlayer);
                if (fragment != null && LoseReceived) { LostReceived++; continue; }
                if (fragment != null) Received.Add(fragment.Value);
                return pkg;
            }
            return null;
        }

        public void Close() => socket.Close();
    }
}
