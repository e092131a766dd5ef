/*
 * Gives the tests temporary folders, a list of served files for UpdateServer.exe, and a way to run
 * built programs under mono with standard output redirected. Output arrives on another thread
 * through OutputDataReceived and is appended under a lock on the StringBuilder, so Text takes the
 * same lock. Tests poll Text with WaitFor until an expected line shows up or the time runs out.
 * StartServer returns only once the server has printed "Serving", so the listener is up before any
 * client starts. End kills a process that is still running and ignores any error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// Program, ServerComms and FileUpdater are static, and the stub server takes one port: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vStripsStart.Tests {
    // Temporary folders, the stub update server and the built launcher, run as processes under Mono.
    internal static class Launcher {
        /// <summary>
        /// The launcher's local manifest under the common application data folder. It is shared by
        /// every run on the machine, so LauncherTests delete it before and after each test.
        /// </summary>
        public static string LocalManifest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "vStrips", "vStripsManifest.txt");

        public static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "vStripsTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Built(string name) {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        // adds NAME|VERSION|PATH to the stub server's manifest, its bytes in a file of the same name
        public static void Serve(string folder, string name, int version, string path, byte[] data) {
            File.WriteAllBytes(Path.Combine(folder, name), data);
            // For example, Serve(f, "Airports", 2, "DATA/Airports.txt", data) writes f/Airports
            // and appends the line Airports|2|DATA/Airports.txt|Airports.
            File.AppendAllText(Path.Combine(folder, "manifest.txt"), name + "|" + version + "|" + path + "|" + name + "\n");
        }

        public static Process StartServer(string folder) {
            StringBuilder output = new StringBuilder();
            Process server = Start(Built("UpdateServer.exe"), "\"" + folder + "\"", folder, null, output);
            Assert.True(WaitFor(() => Text(output).Contains("Serving"), 30), Text(output));
            return server;
        }

        // server null leaves VSTRIPS_SERVER unset
        public static Process Start(string exe, string args, string folder, string server, StringBuilder output, string home = null) {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Removed first so that a value in the test runner's own environment can't reach the
            // child, and a null server really means no setting.
            info.EnvironmentVariables.Remove("VSTRIPS_SERVER");
            if (server != null) {
                info.EnvironmentVariables["VSTRIPS_SERVER"] = server;
            }
            if (home != null) {
                info.EnvironmentVariables["HOME"] = home;
                // a user of its own, whose name is not ASCII
                info.EnvironmentVariables["USER"] = "José";
            }
            Process process = new Process() { StartInfo = info };
            // e.Data is null when the stream closes, which appends an empty line.
            process.OutputDataReceived += (sender, e) => {
                lock (output) {
                    output.AppendLine(e.Data);
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        public static string Text(StringBuilder output) {
            lock (output) {
                return output.ToString();
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds) {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition()) {
                if (waited.Elapsed.TotalSeconds > seconds) {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public static void End(Process process) {
            try {
                if (!process.HasExited) {
                    process.Kill();
                }
            } catch { }
        }
    }
}
