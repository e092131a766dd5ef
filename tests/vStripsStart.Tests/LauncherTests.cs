/*
 * Runs the built vStripsStart.exe end to end. Each test copies it into a fresh inst folder, starts
 * it under mono with a HOME of its own, and serves files from a third folder through
 * UpdateServer.exe on 127.0.0.1. Every process a test starts goes into processes, so Dispose kills
 * any that are still running. The shared local manifest is deleted before and after each test, so
 * every run starts as a first install. Results are read from the launcher's standard output, where
 * the fetched vStripsWorker prints "main program started" with its id and args.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace vStripsStart.Tests {
    // The built vStripsStart.exe run as its users run it, from a copy of its own, with HOME of its own.
    public class LauncherTests : IDisposable {
        private readonly string inst = Launcher.NewFolder();
        private readonly string home = Launcher.NewFolder();
        private readonly string served = Launcher.NewFolder();
        private readonly List<Process> processes = new List<Process>();

        public LauncherTests() {
            File.Delete(Launcher.LocalManifest);
            File.Copy(Launcher.Built("vStripsStart.exe"), Path.Combine(inst, "vStripsStart.exe"));
        }

        public void Dispose() {
            processes.ForEach(Launcher.End);
            File.Delete(Launcher.LocalManifest);
        }

        private Process launch(string server, StringBuilder output, string args = "") {
            // Started by a relative name with inst as the working directory, so the copy in inst
            // runs, and the launcher can replace its own file there.
            Process launcher = Launcher.Start("vStripsStart.exe", args, inst, server, output, home);
            processes.Add(launcher);
            return launcher;
        }

        private void serveWorker() {
            Launcher.Serve(served, "vStripsWorker", 1, "INST/vStripsWorker.dll", File.ReadAllBytes(Launcher.Built("vStripsWorker.dll")));
        }

        private string mainProgramId(string args) {
            StringBuilder output = new StringBuilder();
            Assert.True(launch("127.0.0.1", output, args).WaitForExit(60 * 1000));
            // args goes into the pattern unescaped, so it must hold no regex metacharacters;
            // "alpha beta" matches literally.
            Match started = Regex.Match(Launcher.Text(output), @"main program started, id (\w+), args \[" + args + @"\]");
            Assert.True(started.Success, Launcher.Text(output));
            return started.Groups[1].Value;
        }

        [Fact]
        public void StartsTheFetchedMainProgramWithTheLaunchersId() {
            serveWorker();
            processes.Add(Launcher.StartServer(served));
            // A second run with the same local manifest and HOME must report the same id as the
            // first, so the id lasts from one run to the next.
            string id = mainProgramId("alpha beta");
            Assert.Equal(id, mainProgramId("gamma"));
        }

        [Fact]
        public void UpdatesItselfAndRestarts() {
            serveWorker();
            // The served launcher is the built one plus three bytes, so it still runs and can be
            // told apart from the old file by its content.
            byte[] newStart = File.ReadAllBytes(Launcher.Built("vStripsStart.exe")).Concat(new byte[] { 1, 2, 3 }).ToArray();
            Launcher.Serve(served, "START", 2, "INST/vStripsStart.exe", newStart);
            processes.Add(Launcher.StartServer(served));
            StringBuilder output = new StringBuilder();
            launch("127.0.0.1", output);
            string old = Path.Combine(inst, "OldvStripsStart.exe");

            // OldvStripsStart.exe shows up while the running launcher replaces itself. After the
            // restart it must be gone, and inst must hold the new bytes.
            Assert.True(Launcher.WaitFor(() => File.Exists(old), 30), Launcher.Text(output));
            // only the restarted launcher starts the main program
            Assert.True(Launcher.WaitFor(() => Launcher.Text(output).Contains("main program started"), 60), Launcher.Text(output));
            Assert.False(File.Exists(old));
            Assert.Equal(newStart, File.ReadAllBytes(Path.Combine(inst, "vStripsStart.exe")));
        }

        [Fact]
        public void StartsTheMainProgramWithoutAServer() {
            File.Copy(Launcher.Built("vStripsWorker.dll"), Path.Combine(inst, "vStripsWorker.dll"));
            // a name that does not resolve, then no server listening: no tight loop of connects either way
            foreach (string server in new[] { null, "127.0.0.1" }) {
                StringBuilder output = new StringBuilder();
                Stopwatch waited = Stopwatch.StartNew();
                Assert.True(launch(server, output).WaitForExit(60 * 1000));
                Assert.Contains("main program started", Launcher.Text(output));
                // Each run must take at least 10 seconds and print at most four SERVER ERROR lines
                // before the installed main program starts, which keeps the retrying to a slow
                // pace.
                Assert.True(waited.Elapsed.TotalSeconds >= 10);
                Assert.InRange(Regex.Matches(Launcher.Text(output), "SERVER ERROR").Count, 0, 4);
            }
        }

        [Fact]
        public void ShowsAFailedUpdateInsteadOfStartingTheMainProgram() {
            File.Copy(Launcher.Built("vStripsWorker.dll"), Path.Combine(inst, "vStripsWorker.dll"));
            // a folder stands where the first file goes: it can't be written, the last one can
            Directory.CreateDirectory(Path.Combine(home, "vStrips", "Blocked"));
            // DOCS is HOME/vStrips here, the same folder the crash report test reads.
            Launcher.Serve(served, "Blocked", 1, "DOCS/Blocked", new byte[] { 66 });
            Launcher.Serve(served, "Airports", 1, "DATA/Airports.txt", new byte[] { 65 });
            processes.Add(Launcher.StartServer(served));
            StringBuilder output = new StringBuilder();
            Process launcher = launch("127.0.0.1", output);
            Assert.True(Launcher.WaitFor(() => Launcher.Text(output).Contains("Finished Asking"), 60), Launcher.Text(output));
            // the "Can't update file" box waits for its OK, and the main program does not start
            Assert.False(launcher.WaitForExit(5 * 1000));
            Assert.DoesNotContain("main program started", Launcher.Text(output));
        }

        [Fact]
        public void WritesACrashReportWhenTheMainProgramCannotLoad() {
            // No server and no vStripsWorker.dll in inst, so the main program has nothing to load.
            launch(null, new StringBuilder());
            string docs = Path.Combine(home, "vStrips");
            // Reports are Error *.txt files in HOME/vStrips, and one of them must mention
            // startvStrips.
            Assert.True(Launcher.WaitFor(() => Directory.Exists(docs) && Directory.GetFiles(docs, "Error *.txt")
                .Any(report => File.ReadAllText(report).Contains("startvStrips")), 60));
        }
    }
}
