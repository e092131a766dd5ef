using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace vStripsStart {
    public static class FileUpdater {

        /// <summary>
        /// Must be set before any other member is called; every method reads it without a null
        /// check.
        /// </summary>
        public static FileManifest Manifest { get; set; }


        public static bool FileNeeded(FileRecord record) {
            return FileNeeded(record.Name, record.Version, record.Path);
        }

        // Is a file needed? Removes versions = 0 Files and updates renamed ones
        public static bool FileNeeded(string name, int version, string path) {
            // True only when the caller must download: a new file with non-zero version, or a
            // changed version. Deletes and moves happen here as side effects and return false.
            bool found = false;

            // have it already?
            FileRecord record = null;
            foreach (FileRecord localRecord in Manifest.Files) {
                if (localRecord.Name == name) {
                    record = localRecord;
                    break;
                }
            }

            // if we don't have it do we want it?
            if (record == null) {
                // Version 0 means the server does not want the file, so an unknown file at version
                // 0 is skipped.
                found = version != 0;
            }
            else {
                // if we have it but we don't want it then delete it
                if (version == 0) {
                    // If the delete fails the record stays, so the removal is tried again with the
                    // next manifest.
                    if (removeFile(record)) {
                        Manifest.Files.Remove(record);
                        Manifest.Save();
                    }
                }
                else {
                    // if we have it and we want it but the version is different then download it
                    if (record.Version != version) {
                        found = true;
                    }
                    else {
                        // if we have it and we want it but the path is different then move it
                        if (record.Path != path
                        && moveFile(record.Path, path)) {
                            // Path changes only after a successful move; a failed move keeps the
                            // old path and is retried next time.
                            record.Path = path;
                            Manifest.Save();
                        }
                    }
                }
            }
            return found;
        }

        public static bool UpdateFile(FileRecord record, byte[] fileData) {
            return UpdateFile(record.Name, record.Version, record.Path, fileData);
        }

        // write a file, update the manifest and return a result
        public static bool UpdateFile(string name, int version, string path, byte[] fileData) {
            bool madeIt;

            FileRecord record = Manifest.FindFile(name);
            if (record == null) {
                //New one!
                madeIt = writeFile(path, fileData);
                if (madeIt) {
                    record = new FileRecord() {
                        Path = path,
                        Name = name,
                        Version = version,
                    };
                    Manifest.Files.Add(record);
                    Manifest.Save();
                }
            }
            else {
                // A stored version of 0 skips the delete. If removal fails, the record stays and
                // nothing is written.
                madeIt = record.Version == 0 || removeFile(record);
                if (madeIt) {
                    Manifest.Files.Remove(record);
                    // The record is removed first and re-added only after a successful write, so a
                    // failed write drops it and the next check treats the file as new.
                    madeIt = writeFile(path, fileData);
                    if (madeIt) {
                        record.Path = path;
                        record.Version = version;
                        Manifest.Files.Add(record);
                    }
                    Manifest.Save();
                }
            }
            return madeIt;
        }

        private static bool removeFile(FileRecord record) {
            // A file that is already gone counts as deleted.
            bool deleted = !File.Exists(record.Path);
            if (!deleted) {
                try {
                    File.Delete(record.Path);
                    deleted = true;
                }
                catch { }
            }
            return deleted;
        }

        private static bool writeFile(string path, byte[] fileData) {
            bool wroteIt = false;
            try {
                // Directory.CreateDirectory will not throw an exception if the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileMode.Create replaces any existing content.
                using (Stream fileStream = new FileStream(path, FileMode.Create)) {
                    fileStream.Write(fileData, 0, fileData.Length);
                    fileStream.Flush();
                    fileStream.Close();
                    wroteIt = true;
                }
            }
            catch { }
            return wroteIt;
        }

        private static bool moveFile(string from, string to) {
            bool movedIt = false;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Move(from, to);
                movedIt = true;
            }
            catch { }
            return movedIt;
        }
    }
}
