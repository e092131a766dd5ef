/*
 * Launcher that brings local files in line with the server's list before starting the main
 * application. Main sets up the folders, loads the local manifest into FileUpdater, shows Form1
 * and queues startup on a pool thread; startup starts ServerComms and waits up to 10 s for a
 * server manifest. ServerComms calls ManifestReceived and FileReceived from its receive thread,
 * and these coordinate with getFiles and startup through static fields, chiefly updateState, which
 * they poll every 200 ms. Once the form's message loop ends, Main either runs vStripsWorker.dll's
 * Main through reflection, restarts itself after a launcher update, or reports the file that could
 * not be written.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Text;

namespace vStripsStart {
    static class Program {
       
        /// <summary>
        /// Read from or created in the registry by getUniqueId; stays null if the registry access
        /// fails, and is passed to both ServerComms.Start and the worker's Main.
        /// </summary>
        private static string myId = null;
        public static Form1 theForm = null;
        public static Dictionary<string,string> vStripsFolders = null;
        /// <summary>
        /// Cleared only by ManifestReceived; startup polls it to tell whether a server manifest
        /// arrived within its 10 s window.
        /// </summary>
        private static bool waitingForServerManifest = true;
        /// <summary>
        /// getFile sets WaitingForFile, FileReceived answers with FileUpdated or GotFile, and
        /// getFiles ends the pass with Success or UpdateFailed; Main treats every state except
        /// UpdateFailed as Success.
        /// </summary>
        private enum updateStateType { Idle, WaitingForFile, GotFile, FileUpdated, UpdateFailed, Success};
        private static FileManifest serverManifest = null;
        private static string fileBeingUpdated = string.Empty;
        /// <summary>
        /// Becomes true once a START record has been requested, or when the worker returns RESTART;
        /// Main then calls Application.Restart instead of launching anything else.
        /// </summary>
        private static bool startUpdated = false;
        private static updateStateType updateState = updateStateType.Idle;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            AppDomain.CurrentDomain.UnhandledException += domainErrorHandler;
            
            getUniqueId();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // Removes the launcher copy that ManifestReceived moved aside during an earlier
                // self-update; a missing or locked file is ignored.
                File.Delete("OldvStripsStart.exe");
            } catch { }

            string thisLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Server paths begin with one of these keys, and ManifestReceived replaces the key
            // with the mapped folder, e.g. DATA\a\b.xml becomes
            // CommonApplicationData\vStrips\a\b.xml.
            vStripsFolders = new Dictionary<string, string>() {
                { "DOCS", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "vStrips") },
                { "DATA", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "vStrips") },
                { "INST", Path.GetDirectoryName(thisLocation) },
            };

            Directory.CreateDirectory(vStripsFolders["DOCS"]);
            Directory.CreateDirectory(vStripsFolders["DATA"]);

            FileManifest manifest = FileManifest.Load(Path.Combine(vStripsFolders["DATA"], "vStripsManifest.txt"));
            FileUpdater.Manifest = manifest;
            // Fewer than two recorded files counts as a first run; when no manifest could be read,
            // Load returns an empty list and Count is 0.
            Form1.FirstUse = manifest.Files.Count < 2;

            theForm = new Form1();


            // startup blocks in polling loops, so it runs on a pool thread while Application.Run
            // keeps the UI thread pumping messages.
            ThreadPool.QueueUserWorkItem((p) => { startup(); });

            Application.Run(theForm);

            ServerComms.Stop();

            // closed before the update ended: start all the same
            if (updateState != updateStateType.UpdateFailed) {
                updateState = updateStateType.Success;
            }
            if (updateState == updateStateType.Success) {
                if (!startUpdated) {
                    // The worker's return value comes back as text: RESTART asks for a relaunch,
                    // any other non-empty value is started as a process, and a null result formats
                    // to an empty string, so nothing more is started.
                    string appToStart = startvStrips(args);
                    startUpdated = appToStart == "RESTART";
                    if (!startUpdated && !string.IsNullOrEmpty(appToStart))
                    {
                        try
                        {
                            Process.Start(appToStart);
                        }
                        catch { }
                    }
                }
                if (startUpdated) {
                    // Relaunches this executable so that a newly downloaded launcher, or the
                    // worker's restart request, takes effect.
                    Application.Restart();
                }
            } else {
                // fileBeingUpdated holds the name of the last file that failed, as set by
                // getFiles.
                StringBuilder error = new StringBuilder();
                error.AppendLine("The file '" + fileBeingUpdated + "' can not be accessed!");
                error.AppendLine();
                error.AppendLine("Please close any application that might be using");
                error.AppendLine("it, (probably EuroScope) and restart vStrips.");
                MessageBox.Show(error.ToString(), "Can't update file", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// We load the vStripsWorker class and start it up using reflection, allowing
        /// us to pass in our identity.
        /// </summary>
        private static string startvStrips(string[] args) {
            // Loaded by a relative path, so it resolves against the current directory; the
            // worker's Main receives this launcher's id and command-line arguments.
            Assembly worker = Assembly.LoadFrom("vStripsWorker.dll");
            Type progType = worker.GetType("vStrips.Program");
            MethodInfo mainMethod = progType.GetMethod("Main");
            object restart = mainMethod.Invoke(null, new object[] { myId, args });
            return string.Format("{0}", restart);
        }

        private static void getUniqueId() {
            try {
                // CreateSubKey opens the key or creates it, so the Id persists per Windows user
                // across runs.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\vStrips");
                if (key != null) {
                    myId = (string)key.GetValue("Id");
                    if (myId == null) {
                        // A GUID with its hyphens removed, which leaves 32 hex characters.
                        myId = Guid.NewGuid().ToString().Replace("-", string.Empty);
                        key.SetValue("Id", myId, RegistryValueKind.String);
                    }
                    key.Close();
                }
            }
            catch { }
        }

        public static void startup() {

            Thread.Sleep(500);
            ServerComms.Start(myId);
            Stopwatch timeout = new Stopwatch();
            timeout.Start();
            Console.WriteLine("Waiting for server manifest");
            // Polls every 200 ms for at most 10 s; when no manifest arrives, the update is skipped
            // and marked Success so the form can finish.
            while (waitingForServerManifest
            && timeout.ElapsedMilliseconds < 10 * 1000) {
                Thread.Sleep(200);
            }

            if (!waitingForServerManifest) {
                Console.WriteLine("Getting files");
                // getFiles always ends in Success or UpdateFailed; this loop has no limit of its
                // own, but each file wait inside getFile is capped at 30 s.
                while (updateState != updateStateType.Success
                && updateState != updateStateType.UpdateFailed) {
                    Thread.Sleep(200);
                }
            } else {
                updateState = updateStateType.Success;
            }

            theForm.Done();
        }

        private static void getFile(FileRecord record) {
            fileBeingUpdated = Path.GetFileName(record.Path);
            Console.WriteLine("Asking for " + record.Name);
            theForm.GettingFile(record.SimplePath, serverManifest.Files.Count);
            updateState = updateStateType.WaitingForFile;
            ServerComms.SendGet(record.Name);
            Stopwatch timeout = new Stopwatch();
            Console.WriteLine("Waiting ...");
            timeout.Start();
            // Waits until FileReceived changes the state or 30 s pass; after a timeout the state
            // is still WaitingForFile, which getFiles counts as a failure.
            while (updateState == updateStateType.WaitingForFile
            && timeout.ElapsedMilliseconds < 30*1000) {
                Thread.Sleep(200);
            }
            timeout.Stop();
        }

        private static void getFiles() {
            Console.WriteLine(string.Format("Asking for {0} file(s)", serverManifest.Files.Count));
            // Seeded as FileUpdated so that an empty list of needed files still ends as Success.
            updateState = updateStateType.FileUpdated;
            string failedFile = null;
            // Files are requested one at a time in manifest order; a failure does not stop the
            // loop, but only the last failed name is kept for the error message.
            foreach (FileRecord record in serverManifest.Files) {
                getFile(record);
                if (updateState != updateStateType.FileUpdated) {
                    failedFile = fileBeingUpdated;
                }
                if (updateState != updateStateType.FileUpdated 
                && record.Name == "START") {
                    // The update failed, so put the renamed file back.
                    try {
                        // Puts back the launcher that ManifestReceived renamed, so the next start
                        // still finds vStripsStart.exe.
                        File.Move("OldvStripsStart.exe", "vStripsStart.exe");
                    }
                    catch { }
                }
                if (!startUpdated) {
                    // Once true it stays true, so any START record in the list triggers a restart
                    // after a successful pass.
                    startUpdated = record.Name == "START";
                }
            }

            if (failedFile == null) {
                updateState = updateStateType.Success;
            } else {
                fileBeingUpdated = failedFile;
                updateState = updateStateType.UpdateFailed;
            }
            Console.WriteLine("Finished Asking for file(s)");
        }

        /// <summary>
        /// The message holds comma-separated NAME|VERSION|PATH entries, e.g.
        /// README|2|DOCS\Readme.txt; only entries that FileUpdater reports as needed go into
        /// serverManifest.
        /// </summary>
        public static void ManifestReceived(string message) {
            serverManifest = new FileManifest();

            // files are NAME|VERSION|PATH
            string[] filesInfo = message.Split(',');
            foreach (string fileInfo in filesInfo) {
                string[] details = fileInfo.Split('|');
                string path = details[2];
                string simplePath = path;
                string baseFolder = null;
                // Keys are tested with StartsWith in dictionary order, and Substring drops the key
                // plus one following character, which is taken to be the separator.
                foreach (string folderNick in vStripsFolders.Keys) {
                    if (path.StartsWith(folderNick)) {
                        baseFolder = vStripsFolders[folderNick];
                        path = path.Substring(folderNick.Length + 1);
                        path = Path.Combine(baseFolder, path);
                        break;
                    }
                }
                // Skips any entry whose resolved path leaves its mapped folder, e.g.
                // DOCS\..\x.txt; a path with no known key is checked against the current
                // directory.
                if (!isInsideFolder(baseFolder, path)) {
                    Console.WriteLine("Ignoring " + simplePath);
                    continue;
                }
                FileRecord record = new FileRecord() {
                    Name = details[0],
                    Version = int.Parse(details[1]),
                    Path = path,
                    SimplePath = simplePath
                };
                // FileNeeded can also delete or move local files and save the local manifest, so
                // only the entries that need a download are queued here.
                if (FileUpdater.FileNeeded(record)) {
                    if (record.Name == "START") {
                        // rename because could be replaced while running
                        // will be deleted on next start
                        try {
                            File.Move("vStripsStart.exe", "OldvStripsStart.exe");
                        } catch { }
                    }
                    serverManifest.Files.Add(record);
                }
            }
            // Cleared before getFiles is queued, so startup moves on to waiting for the final
            // update state.
            waitingForServerManifest = false;
            // Runs on another pool thread because this method is called from doReceive, and
            // getFiles waits for FILE replies that only that receive loop can deliver.
            ThreadPool.QueueUserWorkItem((o) => { getFiles(); });
        }

        private static bool isInsideFolder(string baseFolder, string path) {
            try {
                // The trailing separator stops a sibling such as vStripsOther from passing as
                // inside vStrips, and GetFullPath resolves .. segments before the prefix test.
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch {
                // A path that GetFullPath cannot handle rejects the entry.
                return false;
            }
        }

        public static void FileReceived(string name, byte[] fileData) {
            // A file that is not in the needed list leaves updateState unchanged, so getFile keeps
            // waiting until its timeout.
            FileRecord record = serverManifest.FindFile(name);
            if (record != null) {
                // GotFile: it came but could not be written; getFiles sets the update's result
                updateState = FileUpdater.UpdateFile(record, fileData) ? updateStateType.FileUpdated : updateStateType.GotFile;
                // If READMEs were downloaded start them up ...
                if (updateState == updateStateType.FileUpdated 
                    && name.StartsWith("README")) {
                    try {
                        // Opens the file with whatever program the shell associates with it.
                        Process.Start(record.Path);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Writes a report named with a timestamp into the DOCS folder and shows the same details
        /// in a message box, including the stack trace and the message of every nested exception.
        /// </summary>
        public static void domainErrorHandler(object sender, UnhandledExceptionEventArgs e) {
            string folder = vStripsFolders["DOCS"];
            // UTC time with hyphens instead of colons, because colons are not allowed in Windows
            // file names.
            string date = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss");
            string path = Path.Combine(folder, "Error " + date + ".txt");
            StringBuilder popup = new StringBuilder();
            StringBuilder file = new StringBuilder();
            Exception ex = (Exception)e.ExceptionObject;


            popup.AppendLine("ooops ... An unexpected error has ocurred.");
            popup.AppendLine();
            popup.AppendLine("Please be nice and send an email to");
            popup.AppendLine("support@helpdesk.example and include");
            popup.AppendLine("either a screenshot of this error message");
            popup.AppendLine("box or the contents of the error file at :");
            popup.AppendLine();
            popup.AppendLine(path);
            popup.AppendLine();
            popup.AppendLine("Stack Trace : ");
            popup.AppendLine(ex.StackTrace);
            popup.AppendLine();
            popup.AppendLine("  Messages  : ");
            file.AppendLine("Stack Trace : ");
            file.AppendLine(ex.StackTrace);
            file.AppendLine();
            file.AppendLine("  Messages  : ");
            while (ex != null) {
                popup.AppendLine(ex.Message);
                file.AppendLine(ex.Message);
                Console.WriteLine("Unhandled Exception : {0}", ex.Message);
                ex = ex.InnerException;
            }
            File.WriteAllText(path, file.ToString());
            MessageBox.Show(popup.ToString(), "Domain Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
