/*
 * Shows the launcher's start window, a status line and a download progress bar that background
 * threads update. The constructor takes the text from the static FirstUse, so FirstUse must be set
 * before a form is made, and it hooks ServerComms.DownloadProgessChanged. GettingFile, Done and
 * progress changes all go through onUiThread, which posts to the window's thread with BeginInvoke
 * when called from another thread and drops any exception.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace vStripsStart {
    public partial class Form1 : Form {
        public static bool FirstUse = false;
        private int fileNumber = 0;

        public Form1() {
            InitializeComponent();
            statusLabel.Text = FirstUse
                ? "First install of vStrips: getting all its files, this may take a while ..."
                : "Checking for updates ...";
            ServerComms.DownloadProgessChanged += downloadProgessChanged;
        }

        public void GettingFile(string simplePath, int fileCount) {
            onUiThread(() => {
                // Counted inside the posted action, so with fileCount 3 the third call shows (3 of
                // 3).
                fileNumber++;
                statusLabel.Text = string.Format("Getting {0} ({1} of {2})", simplePath, fileNumber, fileCount);
                progressBar.Value = 0;
            });
        }

        public void Done() {
            onUiThread(() => { Close(); });
        }

        private void downloadProgessChanged(object sender, EventArgs e) {
            onUiThread(() => { progressBar.Value = ServerComms.DownloadProgess; });
        }

        // called from thread-pool threads: run on the window's own thread
        private void onUiThread(Action action) {
            try {
                if (InvokeRequired) {
                    BeginInvoke(action);
                } else {
                    action();
                }
            } catch { }
        }
    }
}
