/*
 * Drives the start window and the file fetch inside the test process, against UpdateServer.exe.
 * The constructor sets VSTRIPS_SERVER before any test touches ServerComms. prepare points
 * Program's DOCS, DATA and INST folders and FileUpdater's manifest at a fresh root and gives
 * Program a new Form1. After ServerComms.Start, the tests poll the saved manifest within a time
 * limit until the expected files are recorded. They call ServerComms.Stop and end the server in
 * finally, so the next test finds the port free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace vStripsStart.Tests {
    // The start window and the update, in this process, as Program joins them.
    public class UpdateTests {
        public UpdateTests() {
            // read once, when ServerComms is first used
            Environment.SetEnvironmentVariable("VSTRIPS_SERVER", "127.0.0.1");
        }

        [Fact]
        public void WindowSaysWhetherThisIsTheFirstInstall() {
            // FirstUse is read only in the constructor, so it is set before each form is made and
            // reset afterwards for the other tests.
            Form1.FirstUse = true;
            using (Form1 form = new Form1()) {
                Assert.Contains("First install", form.Controls.OfType<Label>().Single().Text);
            }
            Form1.FirstUse = false;
            using (Form1 form = new Form1()) {
                Assert.Contains("Checking for updates", form.Controls.OfType<Label>().Single().Text);
            }
        }

        // Program's folders and local manifest under root, and its start window
        private static string prepare(string root) {
            Program.vStripsFolders = new Dictionary<string, string>() {
                { "DOCS", Path.Combine(root, "home", "DOCS") },
                { "DATA", Path.Combine(root, "home", "DATA") },
                { "INST", Path.Combine(root, "home", "INST") },
            };
            string manifestPath = Path.Combine(root, "vStripsManifest.txt");
            FileUpdater.Manifest = FileManifest.Load(manifestPath);
            // A new form for each test, so fileNumber starts at 0 and the label counts only this
            // run's files.
            Program.theForm = new Form1();
            return manifestPath;
        }

        [Fact]
        public void FetchesTheWantedFilesIntoTheirFolders() {
            string root = Launcher.NewFolder();
            string served = Launcher.NewFolder();
            string manifestPath = prepare(root);
            // 5000 bytes of i mod 256, so both order and completeness show in the comparison.
            byte[] big = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            Launcher.Serve(served, "Notes", 1, "DOCS/Notes.txt", new byte[] { 78, 79 });
            Launcher.Serve(served, "Airports", 2, "DATA/Airports.txt", new byte[] { 65 });
            // A path that climbs out of DOCS with ".." must not be written. Only three of the four
            // files end up in the manifest, and outside.txt must not exist under root.
            Launcher.Serve(served, "Outside", 1, "DOCS/../../outside.txt", new byte[] { 88 });
            Launcher.Serve(served, "Big", 3, "INST/Big.bin", big);
            Process server = Launcher.StartServer(served);
            try {
                ServerComms.Start("testid");
                Assert.True(Launcher.WaitFor(() => FileManifest.Load(manifestPath).Files.Count == 3, 30));

                Assert.Equal(new byte[] { 78, 79 }, File.ReadAllBytes(Path.Combine(root, "home", "DOCS", "Notes.txt")));
                Assert.Equal(new byte[] { 65 }, File.ReadAllBytes(Path.Combine(root, "home", "DATA", "Airports.txt")));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(root, "home", "INST", "Big.bin")));
                Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
                FileManifest manifest = FileManifest.Load(manifestPath);
                Assert.Equal(2, manifest.FindFile("Airports").Version);
                Assert.Equal(3, manifest.FindFile("Big").Version);
                // The label shows the served path. Outside is not counted, so Big, the last file
                // fetched, shows 3 of 3 and not 3 of 4.
                Assert.Contains("INST/Big.bin (3 of 3)", Program.theForm.Controls.OfType<Label>().Single().Text);
                Assert.Equal(100, Program.theForm.Controls.OfType<ProgressBar>().Single().Value);
            } finally {
                ServerComms.Stop();
                Launcher.End(server);
            }
        }

        [Fact]
        public void FetchesAFileAgainWhenTheServerDropsWhileSendingIt() {
            string root = Launcher.NewFolder();
            string served = Launcher.NewFolder();
            string manifestPath = prepare(root);
            // more than the sockets hold: the server restarts part way through it
            byte[] big = Enumerable.Range(0, 16 << 20).Select(i => (byte)(i % 251)).ToArray();
            Launcher.Serve(served, "Big", 1, "INST/Big.bin", big);
            Process server = Launcher.StartServer(served);
            EventHandler restart = null;
            // The handler removes itself first, so the server is restarted only once, on the first
            // progress report.
            restart = (sender, e) => {
                ServerComms.DownloadProgessChanged -= restart;
                Launcher.End(server);
                // Waiting for the exit frees the port before the new server listens on it.
                server.WaitForExit();
                server = Launcher.StartServer(served);
            };
            ServerComms.DownloadProgessChanged += restart;
            try {
                ServerComms.Start("testid");
                Assert.True(Launcher.WaitFor(() => FileManifest.Load(manifestPath).FindFile("Big") != null, 60));
                // The file must equal the served bytes exactly, and SequenceEqual checks that byte
                // by byte.
                Assert.True(big.SequenceEqual(File.ReadAllBytes(Path.Combine(root, "home", "INST", "Big.bin"))));
            } finally {
                ServerComms.DownloadProgessChanged -= restart;
                ServerComms.Stop();
                Launcher.End(server);
            }
        }
    }
}
