using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoUpdateLibrary;
using Xunit;

namespace InGame.Tests
{
    public class AutoUpdaterTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh Guid and its own
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Filled in the order the updater raises statuses. The first test compares the whole
        /// sequence.
        /// </summary>
        private readonly List<UpdateStatus> statuses = new List<UpdateStatus>();

        /// <summary>
        /// A local manifest in root/local and an update folder root/server, served as file://.
        /// </summary>
        private AutoUpdater CreateUpdater(string fileCrc, string appAttributes = "")
        {
            Directory.CreateDirectory(Path.Combine(this.root, "local"));
            Directory.CreateDirectory(Path.Combine(this.root, "server", "files"));
            File.WriteAllText(Path.Combine(this.root, "local", "UpdateVersion.xml"),
                "<Update><App name=\"InGameService\" arch=\"x86\" version=\"1.0.0.0\">" +
                "<File id=\"overlay\" version=\"1.0.0.0\" path=\"overlay.dll\" crc=\"0\" /></App></Update>");
            File.WriteAllText(Path.Combine(this.root, "server", "UpdateVersion.xml"),
                "<Update><App name=\"InGameService\" arch=\"x86\" version=\"2.0.0.0\"" + appAttributes + ">" +
                "<File id=\"overlay\" version=\"1.1.0.0\" path=\"overlay.dll\" updatepath=\"download/overlay.dll\" downloadpath=\"files/overlay.dll\" crc=\"" + fileCrc + "\" />" +
                "</App></Update>");
            // The two contents differ, so the tests can read which one ended up in the local
            // folder.
            File.WriteAllText(Path.Combine(this.root, "server", "files", "overlay.dll"), "overlay v2");
            File.WriteAllText(Path.Combine(this.root, "local", "overlay.dll"), "overlay v1");

            // The server manifest is given as an absolute file URI, so the download addresses in
            // it resolve against the server folder.
            var updater = new AutoUpdater(Path.Combine(this.root, "local", "UpdateVersion.xml"),
                new Uri(Path.Combine(this.root, "server", "UpdateVersion.xml")).AbsoluteUri);
            // Subscribed before any call, so every status from CompareVersions onward is recorded.
            updater.UpdateStatusChanged += (sender, e) => this.statuses.Add(e.Result);
            return updater;
        }

        [Fact]
        public void PatchIsDownloadedCheckedAppliedAndRecorded()
        {
            // With this CRC the downloaded file passes the check. The next test uses one that
            // fails it.
            var updater = this.CreateUpdater("e78f55d3");

            Assert.True(updater.CompareVersions());
            // The app version is raised, but without an installer attribute no installer is found.
            Assert.False(updater.IsAppInstallerFound);
            Assert.True(updater.ApplyPatches());

            Assert.Equal("overlay v2", File.ReadAllText(Path.Combine(this.root, "local", "overlay.dll")));
            // The local manifest is rewritten after applying, so reading it back gives the patch's
            // new version and CRC.
            var saved = UpdateVersion.GetUpdateVersions(Path.Combine(this.root, "local", "UpdateVersion.xml"))[0].PatchList.Single();
            Assert.Equal(new Version(1, 1, 0, 0), saved.Version);
            Assert.Equal("e78f55d3", saved.CRC);
            Assert.True(updater.Patches.Single().ApplyCompleted);
            // Download and checksum come before apply, and each stage ends with its own success
            // status.
            Assert.Equal(new[] { UpdateStatus.VersionFilesCompareSucceeded, UpdateStatus.PatchFilesWasFound,
                UpdateStatus.PatchFileDownloadProgressed, UpdateStatus.PatchFileChecksumProgressed, UpdateStatus.PatchFilesDownloadSucceeded,
                UpdateStatus.PatchFileApplyProgressed, UpdateStatus.PatchFilesApplySucceeded }, this.statuses.ToArray());
        }

        [Fact]
        public void PatchWithWrongCrcIsNotApplied()
        {
            var updater = this.CreateUpdater("12345678");

            Assert.True(updater.CompareVersions());
            // A CRC mismatch stops the patch before anything is applied.
            Assert.False(updater.ApplyPatches());

            Assert.Equal("overlay v1", File.ReadAllText(Path.Combine(this.root, "local", "overlay.dll")));
            // The local manifest still records the old version, so the patch is offered again on
            // the next comparison.
            Assert.Equal(new Version(1, 0, 0, 0), UpdateVersion.GetUpdateVersions(Path.Combine(this.root, "local", "UpdateVersion.xml"))[0].PatchList.Single().Version);
            // A checksum failure is reported as a failed download and is the last status raised.
            Assert.Equal(UpdateStatus.PatchFileDownloadFailed, this.statuses.Last());
            Assert.False(updater.Patches.Single().DownloadCompleted);
        }

        [Fact]
        public async Task AppInstallerIsFoundAndDownloadedWithProgress()
        {
            // The escaped space in the installer path matches the file name with a real space,
            // written on the next line.
            var updater = this.CreateUpdater("e78f55d3", " installer=\"files/setup%20v2.exe\" crc=\"4AC79125\"");
            File.WriteAllText(Path.Combine(this.root, "server", "files", "setup v2.exe"), "installer v2");

            Assert.True(updater.CompareVersions());
            Assert.True(updater.IsAppInstallerFound);
            // WebClient posts progress through the caller's context: an ordered one, as the
            // service's window thread is, so that no report comes after the download's result.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            var download = updater.DownloadInstallerAsync();
            // Putting the previous context back before the await leaves the rest of the test on
            // its usual context.
            SynchronizationContext.SetSynchronizationContext(previous);
            Assert.True(await download);

            Assert.Equal("installer v2", File.ReadAllText(updater.InstallerFile));
            Assert.Contains(UpdateStatus.AppInstallerWasFound, this.statuses);
            Assert.Contains(UpdateStatus.AppInstallerDownloadProgressed, this.statuses);
            // Checking success as the last status fails the test if any progress report arrives
            // after the result.
            Assert.Equal(UpdateStatus.AppInstallerDownloadSucceeded, this.statuses.Last());
        }
    }
}
