/*
 * Tests that UpdateVersion.GetUpdateVersions turns an update manifest into apps with their file
 * patches, that patches passed to OverwriteUpdatePatch and written by SaveChange are there on a
 * fresh read, and that a malformed or missing manifest gives null. Each test writes the shared
 * manifest to its own new temp file, so no test sees another's changes.
 */
using System;
using System.IO;
using System.Linq;
using AutoUpdateLibrary;
using Xunit;

namespace InGame.Tests
{
    public class UpdateManifestTests
    {
        /// <summary>
        /// Two apps: the first has an installer and a crc, the second has neither, and the overlay
        /// file has no path attributes, so the defaults get exercised.
        /// </summary>
        private const string Manifest =
            "<Update>" +
            "<App name=\"InGameService\" arch=\"x86\" version=\"1.2.0.0\" installer=\"http://example.test/setup%20v1.2.exe\" crc=\"1A2B3C4D\">" +
            "<File id=\"overlay\" version=\"1.0.0.0\" crc=\"00FF00FF\" />" +
            "<File id=\"player\" version=\"2.1.0.0\" path=\"bin/player.dll\" updatepath=\"tmp/player.dll\" downloadpath=\"files/player.dll\" crc=\"ABCDEF01\" />" +
            "</App>" +
            "<App name=\"InGameHost\" arch=\"x64\" version=\"3.0.0.0\">" +
            "<File id=\"host\" version=\"3.0.0.1\" crc=\"12345678\" />" +
            "</App>" +
            "</Update>";

        private static string WriteManifest()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(file, Manifest);
            return file;
        }

        [Fact]
        public void ReadsAppsAndTheirFiles()
        {
            var apps = UpdateVersion.GetUpdateVersions(WriteManifest());

            Assert.Equal(2, apps.Count);
            Assert.Equal("InGameService", apps[0].Name);
            Assert.Equal("x86", apps[0].Arch);
            Assert.Equal(new Version(1, 2, 0, 0), apps[0].Version);
            // The %20 in the installer attribute is expected back as a space.
            Assert.Equal("http://example.test/setup v1.2.exe", apps[0].InstallerPath);
            Assert.Equal("1A2B3C4D", apps[0].CRC);
            Assert.Null(apps[1].InstallerPath);
            Assert.Null(apps[1].CRC);

            var overlay = apps[0].PatchList[0];
            Assert.Equal("File", overlay.TagName);
            Assert.Equal(".\\overlay_1000", overlay.LocalPath);
            Assert.Equal(".\\overlay_1000", overlay.UpdatePath);
            Assert.Equal(".\\overlay_1000", overlay.DownloadPath);
            Assert.Equal("00FF00FF", overlay.CRC);
            var player = apps[0].PatchList[1];
            Assert.Equal("bin/player.dll", player.LocalPath);
            Assert.Equal("tmp/player.dll", player.UpdatePath);
            Assert.Equal("files/player.dll", player.DownloadPath);
            Assert.Equal("host", apps[1].PatchList.Single().Id);
        }

        [Fact]
        public void RecordsPatchesAndSavesThem()
        {
            var file = WriteManifest();
            var local = UpdateVersion.GetUpdateVersions(file)[0];
            // Read from a second file, so editing its patches leaves local untouched until
            // OverwriteUpdatePatch is called.
            var update = UpdateVersion.GetUpdateVersions(WriteManifest())[0];
            var newer = update.PatchList[1];
            newer.Version = new Version(2, 2, 0, 0);
            newer.CRC = "0BADF00D";
            // After the rename, local has no patch with this id, and the save is expected to list
            // it after the existing ones.
            update.PatchList[0].Id = "skin";

            Assert.True(local.OverwriteUpdatePatch(newer));
            Assert.True(local.OverwriteUpdatePatch(update.PatchList[0]));
            Assert.True(local.SaveChange(file));

            var saved = UpdateVersion.GetUpdateVersions(file);
            var patches = saved[0].PatchList;
            Assert.Equal(new[] { "overlay", "player", "skin" }, patches.Select(p => p.Id));
            Assert.Equal(new Version(2, 2, 0, 0), patches[1].Version);
            Assert.Equal("0BADF00D", patches[1].CRC);
            Assert.Equal("bin/player.dll", patches[1].LocalPath);
            Assert.Equal(".\\skin_1000", patches[2].LocalPath);
            Assert.Equal("00FF00FF", patches[2].CRC);
            Assert.Single(saved[1].PatchList);
        }

        [Fact]
        public void UnreadableManifestGivesNull()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(file, "<Update><App>");

            Assert.Null(UpdateVersion.GetUpdateVersions(file));
            // A truncated document and a file that does not exist both give null rather than an
            // exception.
            Assert.Null(UpdateVersion.GetUpdateVersions(file + ".missing"));
        }
    }
}
