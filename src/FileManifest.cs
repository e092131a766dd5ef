/*
 * Keeps the local record of installed files as XML, one record per file with its name, version and
 * location. Load reads a manifest from a path and remembers that path in a static field, and Save
 * writes the current instance back to the most recently loaded path, so Load must run before any
 * Save. FindFile is a linear search on Name that returns the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace vStripsStart {
    [Serializable]
    public class FileManifest {
        /// <summary>
        /// Shared by every instance and set only by Load, so Save always targets the path of the
        /// latest Load call.
        /// </summary>
        private static string manifestPath;

        public FileManifest() {
            // default
        }

        public List<FileRecord> Files = new List<FileRecord>();

        public static FileManifest Load(string path) {
            FileManifest manifest = null;

            manifestPath = path;
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(FileManifest));
                using (Stream stream = new FileStream(path, FileMode.Open)) {
                    manifest = serializer.Deserialize(stream) as FileManifest;
                    stream.Close();
                }
            }
            catch { }

            // A missing file, unreadable XML or a different root type all leave manifest null, so
            // callers get an empty list rather than an exception or null.
            return manifest ?? new FileManifest();
        }

        public void Save() {
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(FileManifest));
                // FileMode.Create truncates an existing file, so a shorter manifest leaves no
                // leftover XML from the previous save.
                using (Stream stream = new FileStream(manifestPath, FileMode.Create)) {
                    serializer.Serialize(stream, this);
                    stream.Flush();
                    stream.Close();
                }
            }
            catch { }
        }

        public FileRecord FindFile(string name) {
            FileRecord found = null;
            foreach (FileRecord record in this.Files) {
                if (record.Name == name) {
                    found = record;
                    break;
                }
            }
            return found;
        }
    }

    [Serializable]
    public class FileRecord {
        /// <summary>
        /// Each record is written as one element with Name, Version and Path as its attributes.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public int Version { get; set; }
        [XmlAttribute]
        public string Path { get; set; }

        [NonSerialized]
        public string SimplePath;
    }
}
