/*
 * Runs co-op scenarios as separate example-game processes on loopback: a host that listens on a
 * free port, and games that join it, each driven by a script of commands written to a session
 * file. Scripts coordinate through `signal` and `await signal` lines, whose files meet in the
 * shared Root directory. Each test then reads what every process printed and asserts on those
 * lines. Host must run before Join, because Join dials the port that Host parsed from the host's
 * output. Dispose kills any game still running and deletes Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace RunicStorage.Tests
{
    /// <summary>Co-op: example games started as child processes, a host and the games joining it on loopback.</summary>
    public class CoopTests
    {
        /// <summary>
        /// The games of one test, each in its own folder under one directory (where their signals
        /// meet); Finish waits for all of them and returns what each printed.
        /// </summary>
        sealed class Games : IDisposable
        {
            /// <summary>
            /// A fresh GUID folder per Games instance keeps signals, saves and session files of
            /// tests running side by side apart.
            /// </summary>
            public readonly string Root = Path.Combine(Path.GetTempPath(), "runic-tests", Guid.NewGuid().ToString("N"));
            readonly List<(string Name, Process Process, StringBuilder Output)> games = new List<(string, Process, StringBuilder)>();
            /// <summary>
            /// Stays 0 until Host reads the port the host printed; Join uses it as is.
            /// </summary>
            public int Port;

            public Games() => Directory.CreateDirectory(Root);

            public string Folder(string name) => Path.Combine(Root, name);

            /// <summary>
            /// The session file is named after the process name, but the game folder can be shared,
            /// so a second session of one character reuses the first one's saves.
            /// </summary>
            StringBuilder Start(string name, string folder, string session, string[] args)
            {
                var file = Path.Combine(Root, name + ".session");
                File.WriteAllText(file, session);
                var dll = typeof(RunicStorage.Example.Host).Assembly.Location;
                // Uses the dotnet that runs the tests when DOTNET_HOST_PATH is set, otherwise
                // whatever `dotnet` resolves to on the path.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                    { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var arg in new[] { dll, file, "--folder", Folder(folder) }.Concat(args)) start.ArgumentList.Add(arg);
                var output = new StringBuilder();
                var process = new Process { StartInfo = start };
                // Output events arrive on other threads while Host and Await read the builder, so
                // every append and read takes its lock; a null Data marks the end of that stream.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                games.Add((name, process, output));
                return output;
            }

            /// <summary>Starts the host on a free port and waits until it listens.</summary>
            public Games Host(string session, params string[] args)
            {
                // Port 0 makes the host bind any free port and print it.
                var output = Start("host", "host", session, new[] { "--host", "0" }.Concat(args).ToArray());
                for (int i = 0; i < 300 && Port == 0; i++)
                {
                    Thread.Sleep(50);
                    lock (output)
                    {
                        var line = output.ToString().Split('\n').FirstOrDefault(l => l.StartsWith("Listening on 127.0.0.1:"));
                        if (line != null) Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1).Trim());
                    }
                }
                Assert.True(Port > 0, "The host did not listen:\n" + output);
                return this;
            }

            /// <summary>A game joins as character (named by it; its next session is named character#2).</summary>
            public Games Join(string character, string session, params string[] args)
            {
                // A character that already has a session gets the name "Bjorn#2" for the next one
                // but keeps the folder "Bjorn".
                var name = games.Any(g => g.Name == character) ? character + "#2" : character;
                Start(name, character, session, new[] { "--join", "127.0.0.1:" + Port, "--character", character }.Concat(args).ToArray());
                return this;
            }

            /// <summary>Waits for that game to end by itself and returns what it printed.</summary>
            public string Await(string name)
            {
                var (_, process, output) = games.Single(g => g.Name == name);
                // The timed wait can return before redirected output is fully read; the untimed
                // WaitForExit after a real exit waits for the output handlers, so the returned
                // text is complete.
                bool ended = process.WaitForExit(60000);
                if (ended) process.WaitForExit();
                // Fails with the game's whole output if it ran past 60 s or exited with a non-zero
                // code.
                lock (output) Assert.True(ended && process.ExitCode == 0, name + " did not end well:\n" + output);
                lock (output) return output.ToString();
            }

            /// <summary>Waits for every game to end by itself and returns what each printed, by name.</summary>
            public Dictionary<string, string> Finish() => games.ToArray().ToDictionary(g => g.Name, g => Await(g.Name));

            /// <summary>
            /// Kills games a failed assertion left running before deleting Root, since their files
            /// may still be open.
            /// </summary>
            public void Dispose()
            {
                foreach (var (_, process, _) in games)
                {
                    if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
                    process.Dispose();
                }
                Directory.Delete(Root, true);
            }
        }

        /// <summary>
        /// The trailing newline lets scripts be built by plain concatenation.
        /// </summary>
        static string Lines(params string[] lines) => string.Join("\n", lines) + "\n";

        /// <summary>The host's own player builds a core, a lectern and a linked shrine, plays then, and signals "built".</summary>
        static string Build(params string[] then) => Lines("give Stone 40", "give Bronze 40", "give SurtlingCore 20", "give FineWood 20", "wait 30",
            "place forge forge 2 0 0", "place core RS_RuneCore 0 0 3", "place lectern RS_RuneTerminal 2 0 3",
            "place shrine RS_StorageModule -2 0 3", "wait 30", "use core", "use shrine", "await message Linked") + Lines(then) + Lines("signal built");

        /// <summary>A joined player waits for storage and the host's pieces, and labels them.</summary>
        static readonly string Arrive = Lines("await ready", "await signal built", "near core RS_RuneCore", "near lectern RS_RuneTerminal");

        /// <summary>
        /// Run by a joined player so that the lectern is linked from the client side.
        /// </summary>
        static readonly string Link = Lines("use core", "use lectern", "await message Linked");

        /// <summary>
        /// Blocks until the opened dialog shows its slot count, so later slot commands act on a
        /// loaded view.
        /// </summary>
        static readonly string Open = Lines("use lectern", "await dialog slots");

        [Fact]
        public void AJoinedPlayerLinksOpensAndMovesItemsAndBothSeeTheSameStock()
        {
            // The host opens the lectern only after Bjorn signals "moved", so its view shows the
            // stock Bjorn left: Wood and Stone were stored (2 / 32), then one stack was taken back
            // (1 / 32).
            using var games = new Games().Host(Build() + Lines("await peers 1", "await signal moved", "use lectern", "await dialog slots",
                "print dialog", "signal done"));
            games.Join("Bjorn", Lines("give Wood 20", "give Stone 7") + Arrive + Link + Open + Lines("slot 0 0 ctrl", "await dialog Deposited",
                "slot 1 0 ctrl", "await dialog 2 / 32", "clickwith ctrl Slot1", "await dialog 1 / 32", "print dialog", "print bag",
                "use lectern", "signal moved", "await signal done"));
            var output = games.Finish();
            foreach (var game in new[] { "host", "Bjorn" })
            {
                Assert.Contains("dialog Label: 1 / 32 slots", output[game]);
                Assert.Contains("dialog Label: 20/50", output[game]);
                Assert.DoesNotContain("7/50", output[game]);
            }
            // Only one bag line may appear, the Stone stack back at 0,0, which shows which stack
            // returned.
            Assert.Equal(new[] { "bag 0,0: Stone x7" }, output["Bjorn"].Split('\n').Where(l => l.StartsWith("bag")).Select(l => l.Trim()));
        }

        [Fact]
        public void ADepositShowsStorageUpdatedOnTheOtherOpenDialogAndActionsTakeTurns()
        {
            // Ordering: the host opens first and signals host-open. Bjorn stores Wood, and the
            // host must see "Storage updated". Bjorn then sends Stone and signals go at once, so
            // the host's Raspberry deposit overlaps it. Both end at 3 / 32.
            using var games = new Games().Host(Lines("give Raspberry 10") + Build("use lectern", "await message Linked") + Lines("await peers 1") + Open + Lines(
                "signal host-open", "await dialog Storage updated", "print dialog", "await signal go", "slot 0 0 ctrl", "await dialog 3 / 32",
                "print dialog", "await signal done"));
            games.Join("Bjorn", Lines("give Wood 20", "give Stone 7") + Arrive + Open + Lines("await signal host-open", "slot 0 0 ctrl",
                "await dialog Deposited", "slot 1 0 ctrl", "signal go", "await dialog 3 / 32", "print dialog", "signal done"));
            var output = games.Finish();
            var host = output["host"];
            var updated = host.IndexOf("dialog Label: Storage updated");
            // The update notice must come before the host's view shows Wood 20/50, so the view
            // refreshed because of the notice.
            Assert.True(updated >= 0 && host.IndexOf("dialog Label: 20/50") > updated, host);
            foreach (var game in new[] { "host", "Bjorn" })
            {
                var last = output[game].Substring(output[game].LastIndexOf("slots"));
                Assert.Contains("20/50", last);
                Assert.Contains("7/50", last);
                Assert.Contains("10/50", last);
                // Overlapping actions must all land (20, 7 and 10 in the last view) and never be
                // refused as busy.
                Assert.DoesNotContain("Someone is using", output[game]);
            }
        }

        [Fact]
        public void OpeningALecternMakesTheOtherPlayersStationLeaseYield()
        {
            // Bjorn prints crafting requirements at the forge before and after the host opens the
            // lectern.
            using var games = new Games().Host(Build("use lectern", "await message Linked") + Lines("await peers 1", "await signal crafting")
                + Open + Lines("print dialog", "print messages", "signal opened", "await signal done"));
            games.Join("Bjorn", Lines("give Copper 10", "give Tin 5") + Arrive + Open + Lines("slot 0 0 ctrl", "await dialog Deposited",
                "slot 1 0 ctrl", "await dialog 2 / 32", "key Escape", "near forge forge", "use forge", "wait 60", "crafting", "signal crafting",
                "await signal opened", "wait 10", "crafting", "signal done"));
            var output = games.Finish();
            Assert.Contains("dialog Label: 2 / 32 slots", output["host"]);
            Assert.DoesNotContain("Someone is using", output["host"]);
            var crafting = output["Bjorn"].Split('\n').Where(l => l.StartsWith("requires: Copper")).Select(l => l.Trim());
            // The first line (Copper 10/2) counts stored copper for the station. After the host
            // opens the lectern, the count drops to 0/2, so the station no longer draws on
            // storage.
            Assert.Equal(new[] { "requires: Copper 10/2", "requires: Copper 0/2" }, crafting);
        }

        [Fact]
        public void AMessageOver24KiBCrossesInFragmentsCompressed()
        {
            using var games = new Games().Host(Build("use lectern", "await message Linked") + Lines("await peers 1", "await signal done"));
            // Tagging the club with 40000 makes its deposit message large; "traffic" prints the
            // sizes Bjorn's connection sent and received.
            games.Join("Bjorn", Lines("give Club 1", "tag 0 0 40000") + Arrive + Open + Lines("slot 0 0 ctrl", "await dialog Deposited",
                "key Escape", "wait 30", "use lectern", "await dialog 1 / 32", "traffic", "signal done"));
            var traffic = games.Finish()["Bjorn"].Split('\n').Where(l => l.StartsWith("traffic")).Select(l => l.Split(' ')).ToList();
            foreach (var direction in new[] { "sent", "received" })
            {
                // Exactly one line per direction exceeds 24 KiB; its field 5 must be below field 2
                // and field 7 must be 2, matching the compressed size and the two fragments of the
                // test name.
                var large = traffic.Single(t => t[1] == direction && int.Parse(t[2]) > 24 * 1024);
                Assert.True(int.Parse(large[5]) < int.Parse(large[2]) && large[7] == "2", string.Join(" ", large));
            }
        }

        [Fact]
        public void ADedicatedListedHostAllowedByItsSettingServesTwoJoinedPlayers()
        {
            using var games = new Games();
            // The setting goes into the host's config folder before the host starts, so it is read
            // at start-up.
            Directory.CreateDirectory(Path.Combine(games.Folder("host"), "config"));
            File.WriteAllText(Path.Combine(games.Folder("host"), "config", "local.runicstorage.cfg"), "[Storage]\nAllowListedServer = true\n");
            // A dedicated host has no player of its own, so Bjorn, not the host, runs Build here.
            games.Host(Lines("await peers 2", "await signal done"), "--dedicated", "--public");
            games.Join("Bjorn", Lines("await ready", "give Wood 20") + Build("use lectern", "await message Linked") + Open
                + Lines("slot 0 0 ctrl", "await dialog Deposited", "use lectern", "signal deposited", "await signal done"));
            games.Join("Cato", Arrive + Lines("await signal deposited") + Open + Lines("clickwith ctrl Slot0", "await dialog 0 / 32",
                "print bag", "signal done"));
            var output = games.Finish();
            Assert.Contains("Runic storage active for this world.", output["host"]);
            // Cato ctrl-clicks the slot Bjorn filled, so Bjorn's Wood must arrive in Cato's bag.
            Assert.True(output["Cato"].Contains("bag 0,0: Wood x20"), output["Cato"]);
        }

        [Fact]
        public void AListedHostRefusesStorageUnlessItsSettingAllowsIt()
        {
            // Same listed dedicated host without the config file, so storage stays off.
            using var games = new Games().Host(Lines("await peers 1", "await signal done"), "--dedicated", "--public");
            games.Join("Bjorn", Lines("give Stone 40", "give Bronze 40", "give SurtlingCore 20", "wait 60", "place core RS_RuneCore 0 0 3",
                "print messages", "signal done"));
            var output = games.Finish();
            Assert.DoesNotContain("Runic storage active", output["host"]);
            Assert.Contains("message: Waiting for the host to enable runic storage.", output["Bjorn"]);
        }

        [Theory]
        [InlineData("lost", true)]
        [InlineData("applied", true)]
        [InlineData("save", false)]
        public void AnInterruptedTransferIsReconciledOnTheNextOpen(string stage, bool saved)
        {
            // The host waits for a second connection after "gone", the point where the test
            // restarts Bjorn.
            using var games = new Games().Host(Build("use lectern", "await message Linked") + Lines("await peers 1", "await signal gone",
                "await peers 1", "await signal done"));
            // "stop" halts Bjorn's game at the given stage of the second deposit (Stone), so the
            // process ends with the transfer unresolved.
            games.Join("Bjorn", Lines("give Wood 20", "give Stone 7") + Arrive + Open + Lines("slot 0 0 ctrl", "await dialog Deposited",
                "stop " + stage, "slot 1 0 ctrl", "await message Transfer unresolved", "print messages"));
            var first = games.Await("Bjorn");
            // Only the stages with saved = true leave the "Storage locked" message before the game
            // stops.
            Assert.Equal(saved, first.Contains("message: Transfer unresolved. Storage locked."));
            // Searches each game's save folder and its subfolders.
            string[] Files(string game, string pattern) => Directory.GetFiles(Path.Combine(games.Folder(game), "save"), pattern, SearchOption.AllDirectories);
            Assert.Single(Files("Bjorn", "*.wait"));
            // An unresolved transfer leaves exactly one .wait file on Bjorn's side and one .held
            // file on the host's side.
            Assert.Single(Files("host", "*.held"));
            // Signals are files named "signal-" plus the name in Root, so the test itself can
            // release the waiting host.
            File.WriteAllText(Path.Combine(games.Root, "signal-gone"), "");
            games.Join("Bjorn", Arrive + Open + Lines("print dialog", "print bag", "signal done"));
            var next = games.Finish()["Bjorn#2"];
            Assert.Contains("dialog Label: 20/50", next);
            // When saved, the reconciled Stone ends up in storage. Otherwise it returns to Bjorn's
            // bag at 1,0. In both cases the Wood 20/50 stays.
            Assert.Equal(saved, next.Contains("dialog Label: 7/50"));
            Assert.Equal(!saved, next.Contains("bag 1,0: Stone x7"));
            Assert.Empty(Files("Bjorn", "*.wait"));
            // Reconciling on the next open must clear both markers.
            Assert.Empty(Files("host", "*.held"));
        }
    }
}
