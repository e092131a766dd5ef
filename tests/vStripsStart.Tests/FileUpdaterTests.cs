/*
 * Checks FileUpdater's decisions against a manifest in a fresh temporary folder. Each test runs on
 * a new instance, so it gets a new folder, and the constructor points the static
 * FileUpdater.Manifest at a vStripsManifest.txt there. install writes a file holding its own name,
 * records it and saves, so the updater sees it both on disk and in the manifest. Tests reload the
 * manifest from its path to check that changes were saved.
 */
using System;
using System.IO;
using Xunit;

namespace vStripsStart.Tests {
    public class FileUpdaterTests {
        private readonly string folder = Launcher.NewFolder();
        private readonly string manifestPath;

        public FileUpdaterTests() {
            manifestPath = Path.Combine(folder, "vStripsManifest.txt");
            FileUpdater.Manifest = FileManifest.Load(manifestPath);
        }

        private FileRecord install(string name, int version) {
            FileRecord record = new FileRecord() { Name = name, Version = version, Path = Path.Combine(folder, name + ".txt") };
            File.WriteAllText(record.Path, name);
            FileUpdater.Manifest.Files.Add(record);
            FileUpdater.Manifest.Save();
            return record;
        }

        [Fact]
        public void WantsFilesNotInstalledOrOfAnotherVersion() {
            FileRecord installed = install("Airports", 3);
            Assert.True(FileUpdater.FileNeeded("Sectors", 1, Path.Combine(folder, "Sectors.txt")));
            // A file that isn't installed is not wanted at version 0.
            Assert.False(FileUpdater.FileNeeded("Sectors", 0, Path.Combine(folder, "Sectors.txt")));
            // Any version other than the installed one, here 4 against 3, makes the file wanted
            // again.
            Assert.True(FileUpdater.FileNeeded("Airports", 4, installed.Path));
            Assert.False(FileUpdater.FileNeeded("Airports", 3, installed.Path));
        }

        [Fact]
        public void VersionZeroDeletesTheInstalledFile() {
            FileRecord installed = install("Airports", 3);
            Assert.False(FileUpdater.FileNeeded("Airports", 0, installed.Path));
            Assert.False(File.Exists(installed.Path));
            Assert.Null(FileManifest.Load(manifestPath).FindFile("Airports"));
        }

        [Fact]
        public void ChangedPathMovesTheInstalledFile() {
            string oldPath = install("Airports", 3).Path;
            string newPath = Path.Combine(folder, "Moved", "Airports.txt");
            // The same version at a new path is not fetched. The file is moved instead, into a
            // Moved folder that the test never creates.
            Assert.False(FileUpdater.FileNeeded("Airports", 3, newPath));
            Assert.False(File.Exists(oldPath));
            Assert.Equal("Airports", File.ReadAllText(newPath));
            Assert.Equal(newPath, FileManifest.Load(manifestPath).FindFile("Airports").Path);
        }

        [Fact]
        public void UpdateFileWritesTheBytesAndRecordsTheVersion() {
            FileRecord installed = install("Airports", 3);
            // Includes 0 and 255, so the bytes must be written raw, not as text.
            byte[] data = { 1, 2, 3, 0, 255 };
            Assert.True(FileUpdater.UpdateFile("Airports", 4, installed.Path, data));
            Assert.Equal(data, File.ReadAllBytes(installed.Path));
            Assert.Equal(4, FileManifest.Load(manifestPath).FindFile("Airports").Version);
        }
    }
}
