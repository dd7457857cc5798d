using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Force.Crc32;

namespace AutoUpdateLibrary
{
    /// <summary>
    /// One update run: compares the local manifest with the update manifest, applies the newer
    /// files, and downloads and runs the installer of a newer app. Each step is reported through
    /// UpdateStatusChanged.
    /// </summary>
    public class AutoUpdater
    {
        public event EventHandler<UpdateEventArgs> UpdateStatusChanged;

        public UpdateVersion LocalVersion { get; private set; }
        public UpdateVersion NewVersion { get; private set; }
        public List<UpdatePatch> Patches { get; private set; }
        public bool IsAppInstallerFound { get; private set; }
        public string InstallerFile { get; private set; }

        private readonly string localVersionFile;
        private readonly string localDirectory;
        private readonly Uri updateVersionUri;

        /// <summary>
        /// Relative paths resolve against the local manifest's folder, and relative download
        /// paths against the update manifest's address (a file:// or http:// URI).
        /// </summary>
        public AutoUpdater(string localVersionFile, string updateVersionUri)
        {
            this.localVersionFile = Path.GetFullPath(localVersionFile);
            this.localDirectory = Path.GetDirectoryName(this.localVersionFile);
            this.updateVersionUri = new Uri(updateVersionUri);
            this.Patches = new List<UpdatePatch>();
        }

        /// <summary>
        /// Reads both manifests and finds the app installer and the patch files to apply.
        /// </summary>
        public bool CompareVersions()
        {
            List<UpdateVersion> locals = UpdateVersion.GetUpdateVersions(this.localVersionFile);
            if (locals == null || locals.Count == 0)
            {
                this.report(UpdateStatus.LocalVersionFileCheckFailed);
                return false;
            }
            this.LocalVersion = locals[0];

            string downloadedFile = Path.GetTempFileName();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(this.updateVersionUri, downloadedFile);
                }
            }
            catch (Exception e)
            {
                File.Delete(downloadedFile);
                this.report(UpdateStatus.UpdateVersionFileDownloadFailed, e);
                return false;
            }

            try
            {
                List<UpdateVersion> updates = UpdateVersion.GetUpdateVersions(downloadedFile);
                File.Delete(downloadedFile);
                this.NewVersion = updates.First(u => u.Name.Equals(this.LocalVersion.Name) && u.Arch.Equals(this.LocalVersion.Arch));
                this.Patches = this.NewVersion.PatchList.Where(p =>
                {
                    UpdatePatch local = this.LocalVersion.PatchList.FirstOrDefault(l => string.Equals(l.Id, p.Id, StringComparison.InvariantCultureIgnoreCase));
                    return local == null || p.Version > local.Version;
                }).ToList();
            }
            catch (Exception e)
            {
                this.report(UpdateStatus.UpdateVersionFileCheckFailed, e);
                return false;
            }
            this.report(UpdateStatus.VersionFilesCompareSucceeded);

            if (this.NewVersion.Version > this.LocalVersion.Version && this.NewVersion.InstallerPath != null)
            {
                this.IsAppInstallerFound = true;
                this.report(UpdateStatus.AppInstallerWasFound);
            }
            if (this.Patches.Count > 0)
            {
                this.report(UpdateStatus.PatchFilesWasFound);
            }
            return true;
        }

        /// <summary>
        /// Downloads, checks and applies every patch found, and records each applied one in the
        /// local manifest. False when any of them failed.
        /// </summary>
        public bool ApplyPatches()
        {
            bool applied = true;
            foreach (UpdatePatch patch in this.Patches)
            {
                applied = this.applyPatch(patch) && applied;
            }
            return applied;
        }

        private bool applyPatch(UpdatePatch patch)
        {
            string updateFile;
            try
            {
                this.report(UpdateStatus.PatchFileDownloadProgressed);
                updateFile = Path.GetFullPath(Path.Combine(this.localDirectory, patch.UpdatePath));
                Directory.CreateDirectory(Path.GetDirectoryName(updateFile));
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(this.updateVersionUri, patch.DownloadPath), updateFile);
                }

                this.report(UpdateStatus.PatchFileChecksumProgressed);
                if (!checksumMatches(updateFile, patch.CRC))
                {
                    this.report(UpdateStatus.PatchFileDownloadFailed);
                    return false;
                }
                patch.DownloadCompleted = true;
                this.report(UpdateStatus.PatchFilesDownloadSucceeded);
            }
            catch (Exception e)
            {
                this.report(UpdateStatus.PatchFilesDownloadExceptionOccurred, e);
                return false;
            }

            try
            {
                this.report(UpdateStatus.PatchFileApplyProgressed);
                string localFile = Path.GetFullPath(Path.Combine(this.localDirectory, patch.LocalPath));
                // The default update and local paths are the same file, which is then in place.
                if (!string.Equals(updateFile, localFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                    File.Copy(updateFile, localFile, true);
                }
                patch.ApplyCompleted = true;

                if (!this.LocalVersion.OverwriteUpdatePatch(patch) || !this.LocalVersion.SaveChange(this.localVersionFile))
                {
                    this.report(UpdateStatus.PatchFileApplyFailed);
                    return false;
                }
                this.report(UpdateStatus.PatchFilesApplySucceeded);
                return true;
            }
            catch (Exception e)
            {
                this.report(UpdateStatus.PatchFilesApplyExceptionOccurred, e);
                return false;
            }
        }

        /// <summary>
        /// Downloads the new app's installer into the temporary folder and checks its CRC when the
        /// manifest gives one.
        /// </summary>
        public async Task<bool> DownloadInstallerAsync()
        {
            try
            {
                Uri installerUri = new Uri(this.updateVersionUri, this.NewVersion.InstallerPath);
                this.InstallerFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(installerUri.LocalPath));
                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += (sender, e) => this.report(UpdateStatus.AppInstallerDownloadProgressed, null, e);
                    await client.DownloadFileTaskAsync(installerUri, this.InstallerFile);
                }

                this.report(UpdateStatus.AppInstallerChecksumProgressed);
                if (this.NewVersion.CRC != null && !checksumMatches(this.InstallerFile, this.NewVersion.CRC))
                {
                    this.report(UpdateStatus.AppInstallerDownloadFailed);
                    return false;
                }
                this.report(UpdateStatus.AppInstallerDownloadSucceeded);
                return true;
            }
            catch (Exception e)
            {
                this.report(UpdateStatus.AppInstallerDownloadFailed, e);
                return false;
            }
        }

        /// <summary>
        /// Starts the downloaded installer, which replaces the app once the app has exited.
        /// </summary>
        public bool RunInstaller()
        {
            try
            {
                Process.Start(this.InstallerFile);
                this.report(UpdateStatus.AppInstallSucceeded);
                return true;
            }
            catch (Exception e)
            {
                this.report(UpdateStatus.AppInstallFailed, e);
                return false;
            }
        }

        private static bool checksumMatches(string file, string crc)
        {
            return Crc32Algorithm.Compute(File.ReadAllBytes(file)) == Convert.ToUInt32(crc, 16);
        }

        private void report(UpdateStatus status, Exception e = null, EventArgs a = null)
        {
            this.UpdateStatusChanged?.Invoke(this, new UpdateEventArgs(status, e, a));
        }
    }
}
