/*
 * Downloads a zip of add-in files, extracts it to a temporary directory, and replaces each changed
 * file in the directory that StubProcess.GetCurrentAssemblyPath reports. Update runs the steps
 * under a lock in this order: Reset, DownloadUpdate, PrepareUpdateFiles (extract, then gather),
 * ApplyUpdate, and finally CleanUpUpdate. The archive path, extraction directory and file list are
 * kept in fields, so cleanup can find whatever was created before a failure. Each candidate file
 * goes through UpdateFileChecker, which compares MD5 hashes and assembly architecture, and for
 * EvnoRix.dll also the file version. AddinFileUpdater stages the new file, renames an existing
 * installed file aside, and reports whether a restart is needed through IsRestartNeeded.
 */
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using static EvnoRix.EvnoRix;

namespace EvnoRix
{
    /// <summary>
    /// Updates can be disabled by setting the DisableAutoUpdate value to 1 in HKCU\SOFTWARE\Garmetor\EvnoRix.
    /// </summary>
    public class AddinUpdater
    {
        /// <summary>
        /// Set by DownloadUpdate and null before then, so CleanUpUpdate skips the archive when the
        /// run failed before the download began.
        /// </summary>
        private string updateArchiveFilePath = null;
        /// <summary>
        /// Set by ExtractUpdateFiles; CleanUpUpdate deletes it recursively.
        /// </summary>
        private string updateExtractedDirectory = null;
        /// <summary>
        /// Holds one entry per extracted file; GatherUpdateFiles builds it and ApplyUpdate walks
        /// it.
        /// </summary>
        private List<AddinFileUpdate> addinFileUpdates = null;
        /// <summary>
        /// ApplyFileUpdate only ORs true into this flag and Reset never clears it, so once any file
        /// needs a restart it stays true for the life of this instance.
        /// </summary>
        public bool IsRestartNeeded { get; private set; }
        /// <summary>
        /// Serializes Update calls on one instance, because the fields above are shared by every
        /// step of a run.
        /// </summary>
        private object updateLock = new object();
        private const string EvnoRixRegistryKey = @"SOFTWARE\Garmetor\EvnoRix";
        private const string DisableAutoUpdateRegistryValue = "DisableAutoUpdate";

        public AddinUpdater()
        {
            // Adds TLS 1.2 to the process-wide ServicePointManager setting while keeping the
            // protocols already enabled there.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Downloads the update, applies the update, then cleans up the update files.
        /// </summary>
        public void Update()
        {
            lock (updateLock)
            {
                AddinLog.LogLine("Starting Update");

                // The opt-out check comes before the try block, so a disabled run neither resets
                // fields nor runs cleanup.
                if (IsAutoUpdateDisabled())
                {
                    AddinLog.LogLine(@"Automatic update is disabled by HKCU\{0}\{1}.", EvnoRixRegistryKey, DisableAutoUpdateRegistryValue);
                    return;
                }

                try
                {
                    // Clears the paths left by an earlier run, so CleanUpUpdate acts only on what
                    // this run creates.
                    Reset();
                    DownloadUpdate();
                    PrepareUpdateFiles();
                    ApplyUpdate();
                    AddinLog.LogLine("Update succeeded.");
                }
                catch (Exception exception)
                {
                    // A failure in download, extraction or installation ends the run here, and
                    // files already replaced before the failure stay replaced.
                    AddinLog.LogLine("Update failed with exception:\r\n{0}", exception.ToString());
                }
                finally
                {
                    // Runs on success and failure alike; by this point AddinFileUpdater has
                    // already copied any needed files into staged copies beside the installed
                    // ones.
                    CleanUpUpdate();
                }
            }
        }

        private bool IsAutoUpdateDisabled()
        {
            // A missing key or value becomes a null string through the null-conditional calls,
            // which differs from "1" and leaves updates enabled; a DWORD 1 and a string "1" both
            // read as "1".
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(EvnoRixRegistryKey))
            {
                string disableAutoUpdateValue = registryKey?.GetValue(DisableAutoUpdateRegistryValue)?.ToString();
                return string.Equals(disableAutoUpdateValue, "1", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void Reset()
        {
            updateArchiveFilePath = null;
            updateExtractedDirectory = null;
            addinFileUpdates = null;
        }

        private void DownloadUpdate()
        {
            // GetTempFileName creates an empty file and returns its path; the download then
            // overwrites it with FileMode.Create.
            updateArchiveFilePath = Path.GetTempFileName();

            var request = (HttpWebRequest)WebRequest.Create(GetUpdateURL());

            HttpWebResponse response = null;
            try
            {
                try
                {
                    // A WebException from a network error or a non-success status is logged and
                    // rethrown, so Update records the failure and cleanup removes the empty temp
                    // file.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    AddinLog.LogLine("DownloadUpdate: download failed: {0}", ex.Message);
                    throw;
                }

                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(updateArchiveFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    responseStream.CopyTo(fileStream);
                }
            }
            finally
            {
                // response is still null when GetResponse threw, so the close is guarded;
                // otherwise it runs even if the copy fails.
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        private string GetUpdateURL()
        {
            const string defaultAutoUpdateURL = "https://services.garmetor.com/Client/Update/EvnoRix/EvnoRix.zip";

            // A non-empty AutoUpdateUrlOverride value under the HKCU key replaces the default URL,
            // and an empty or missing value falls back to the default. The chosen URL is logged
            // only when the key exists.
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(EvnoRixRegistryKey))
            {
                if (registryKey != null)
                {
                    string autoUpdateUrlOverride = registryKey.GetValue("AutoUpdateUrlOverride")?.ToString();
                    if (!string.IsNullOrEmpty(autoUpdateUrlOverride))
                    {
                        AddinLog.LogLine("Using custom auto update URL: " + autoUpdateUrlOverride);
                        return autoUpdateUrlOverride;
                    }
                    AddinLog.LogLine("Using production auto update URL: " + defaultAutoUpdateURL);
                    return defaultAutoUpdateURL;
                }
            }

            return defaultAutoUpdateURL;
        }

        private void PrepareUpdateFiles()
        {
            // Extraction must come first because GatherUpdateFiles enumerates the extracted
            // directory.
            ExtractUpdateFiles();
            GatherUpdateFiles();
        }

        private void ExtractUpdateFiles()
        {
            updateExtractedDirectory = CreateTempDirectory();

            // Throws if the archive is not a valid zip, which ends the run through the catch block
            // in Update.
            ZipFile.ExtractToDirectory(updateArchiveFilePath, updateExtractedDirectory);
        }

        private void GatherUpdateFiles()
        {
            addinFileUpdates = new List<AddinFileUpdate>();
            // Searches subdirectories but keeps only each file's name, so an archive entry
            // sub/a.dll targets a.dll directly in the installed directory, and two entries with
            // the same name give two updates for one target.
            IEnumerable<string> fileList = Directory.EnumerateFiles(updateExtractedDirectory, "*.*", SearchOption.AllDirectories);
            string installedDirectory = GetInstalledDirectory();
            foreach (string updateFilePath in fileList)
            {
                string fileName = Path.GetFileName(updateFilePath);
                string installedFilePath = Path.Combine(installedDirectory, fileName);
                AddinFileUpdate addinFileUpdate = new AddinFileUpdate(updateFilePath, installedFilePath);
                addinFileUpdates.Add(addinFileUpdate);
            }
        }

        /// <summary>
        /// Creates a random empty directory in TEMP folder.
        /// </summary>
        /// <returns>Path to the created directory.</returns>
        private string CreateTempDirectory()
        {
            string tempDirectory = GetUnusedTempDirectoryName();
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        /// <summary>
        /// GetRandomFileName returns a random name, and the loop draws again until that name does
        /// not exist under the temp path.
        /// </summary>
        private string GetUnusedTempDirectoryName()
        {
            string tempDirectory;
            do
            { 
                tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            } while (Directory.Exists(tempDirectory));
            return tempDirectory;
        }

        private bool ShouldUpdate(AddinFileUpdate addinFileUpdate)
        {
            // Setting EVNORIX_NOUPDATE to any non-empty value other than "0" skips every file,
            // while download, extraction and cleanup still run.
            var noUpdateFlag = Environment.GetEnvironmentVariable("EVNORIX_NOUPDATE");
            if (!string.IsNullOrEmpty(noUpdateFlag) && noUpdateFlag != "0")
            {
                return false;
            }

            // The checks run in order and the first one that fails decides the result; each
            // rejection is logged.
            UpdateFileChecker updateFileChecker = new UpdateFileChecker(addinFileUpdate);

            if (!updateFileChecker.IsInstalledFileDifferent())
            {
                AddinLog.LogLine("{0} is already up to date.", addinFileUpdate.InstalledFilePath);
                return false;
            }
            if (!updateFileChecker.IsCorrectArchitecture())
            {
                AddinLog.LogLine("{0} is not the correct architecture.", addinFileUpdate.UpdateFilePath);
                return false;
            }
            // Only EvnoRix.dll must also carry a higher file version; other files are replaced
            // whenever their content differs and their architecture fits.
            if (string.Equals(addinFileUpdate.FileName, "EvnoRix.dll", StringComparison.OrdinalIgnoreCase) &&
                !updateFileChecker.IsUpdateFileNewer())
            {
                AddinLog.LogLine("{0} is different but not a newer version than the installed file. Skipping.", addinFileUpdate.UpdateFilePath);
                return false;
            }
            return true;
        }

        private string GetInstalledDirectory()
        {
            return StubProcess.GetCurrentAssemblyPath();
        }

        private void ApplyUpdate()
        {
            // Files are handled one at a time, and an exception on one stops the loop, leaving
            // later files unprocessed.
            foreach (AddinFileUpdate addinFileUpdate in addinFileUpdates)
            {
                AddinLog.LogLine("Checking if installed file {0} should be replaced with update file {1}", addinFileUpdate.InstalledFilePath, addinFileUpdate.UpdateFilePath);
                if (ShouldUpdate(addinFileUpdate))
                {
                    ApplyFileUpdate(addinFileUpdate);
                }
            }
        }

        private void ApplyFileUpdate(AddinFileUpdate addinFileUpdate)
        {
            // A new updater per file means its IsRestartNeeded reflects only this file before it
            // is ORed into the overall flag.
            AddinFileUpdater addinFileUpdater = new AddinFileUpdater(addinFileUpdate);
            addinFileUpdater.InstallUpdateFile();
            IsRestartNeeded |= addinFileUpdater.IsRestartNeeded;
            AddinLog.LogLine("Updated {0}{1}", addinFileUpdate.FileName, (addinFileUpdater.IsRestartNeeded ? " (In use. RDP client needs restarted.)" : String.Empty));
        }

        private void CleanUpUpdate()
        {
            // Both paths can be null when the run failed before they were assigned.
            if ((updateArchiveFilePath != null) &&
                File.Exists(updateArchiveFilePath))
            {
                TryDeleteFile(updateArchiveFilePath);
            }

            if ((updateExtractedDirectory != null) &&
                Directory.Exists(updateExtractedDirectory))
            {
                TryDeleteDirectory(updateExtractedDirectory);
            }
        }

        /// <summary>
        /// IO and access errors are logged and swallowed, so a leftover file does not raise out of
        /// the finally block in Update; other exception types still propagate.
        /// </summary>
        private void TryDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (IOException ex)
            {
                AddinLog.LogLine("TryDeleteFile: cannot delete '{0}' (in use): {1}", filePath, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                AddinLog.LogLine("TryDeleteFile: cannot delete '{0}' (access denied): {1}", filePath, ex.Message);
            }
        }

        private void TryDeleteDirectory(string directoryPath)
        {
            try
            {
                // Passing true deletes the extracted tree recursively, including subdirectories.
                Directory.Delete(directoryPath, true);
            }
            catch (IOException ex)
            {
                AddinLog.LogLine("TryDeleteDirectory: cannot delete '{0}' (in use): {1}", directoryPath, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                AddinLog.LogLine("TryDeleteDirectory: cannot delete '{0}' (access denied): {1}", directoryPath, ex.Message);
            }
        }

        /// <summary>
        /// Pairs an extracted file with the installed path it would replace; FileName is taken from
        /// the installed path.
        /// </summary>
        private class AddinFileUpdate
        {
            public string FileName => Path.GetFileName(InstalledFilePath);
            public string UpdateFilePath { get; }
            public string InstalledFilePath { get; }
            public AddinFileUpdate(string updateFilePath, string installedFilePath)
            {
                InstalledFilePath = installedFilePath;
                UpdateFilePath = updateFilePath;
            }
        }

        /// <summary>
        /// Replaces one installed file by copying the update to a ".update" file beside it, moving
        /// any existing file to a ".delete.N" name, and then moving the staged copy into place.
        /// </summary>
        private class AddinFileUpdater
        {
            private AddinFileUpdate addinFileUpdate;
            public bool IsRestartNeeded { get; private set; }
            private const string deletionPendingFileSuffix = ".delete";

            public AddinFileUpdater(AddinFileUpdate addinFileUpdate)
            {
                this.addinFileUpdate = addinFileUpdate;
            }

            public void InstallUpdateFile()
            {
                string installedFilePath = this.addinFileUpdate.InstalledFilePath;
                string updateFilePath = this.addinFileUpdate.UpdateFilePath;
                // The staged copy sits in the target's own directory, and overwrite true replaces
                // a staged copy left by an earlier deferred attempt.
                string stagedFilePath = installedFilePath + ".update";
                File.Copy(updateFilePath, stagedFilePath, true);
                if (File.Exists(installedFilePath))
                {
                    UninstallOldFile();
                }

                // RenameInstalledFile swallows its IOException, so a file still present here means
                // the rename failed; the staged copy is then kept and the install is deferred.
                if (File.Exists(installedFilePath))
                {
                    this.IsRestartNeeded = true;
                    AddinLog.LogLine("InstallUpdateFile: deferring update for in-use file '{0}' until process restart. Staged update retained at '{1}'.", installedFilePath, stagedFilePath);
                    return;
                }

                try
                {
                    // File.Move fails if the target exists, and the check above has ruled that
                    // out.
                    File.Move(stagedFilePath, installedFilePath);
                }
                catch (IOException ex)
                {
                    AddinLog.LogLine("InstallUpdateFile: move from stage failed for '{0}': {1}. Staged update retained at '{2}'.", installedFilePath, ex.Message, stagedFilePath);
                    throw;
                }
                catch (Exception ex)
                {
                    AddinLog.LogLine("InstallUpdateFile: unexpected move failure for '{0}': {1}. Staged update retained at '{2}'.", installedFilePath, ex.Message, stagedFilePath);
                    throw;
                }
            }

            /// <summary>
            /// Sets the restart flag whenever an installed file existed, whether or not the rename
            /// succeeded.
            /// </summary>
            private void UninstallOldFile()
            {
                RenameInstalledFile();
                this.IsRestartNeeded = true;
            }

            private void RenameInstalledFile()
            {
                string newFilePath = GetNextAvailableDeletionPendingFilePath();
                try
                {
                    File.Move(addinFileUpdate.InstalledFilePath, newFilePath);
                }
                catch (IOException ex)
                {
                    // The installed file can still be in use here. Defer replacement to the next process start.
                    AddinLog.LogLine("RenameInstalledFile: cannot rename '{0}' (in use): {1} — deferring until restart.", addinFileUpdate.InstalledFilePath, ex.Message);
                }
            }

            /// <summary>
            /// Starts from the installed path, which exists, and counts up: for EvnoRix.dll it
            /// tries EvnoRix.dll.delete.1, then EvnoRix.dll.delete.2 if the first is left over, and
            /// returns the first name that is free.
            /// </summary>
            private string GetNextAvailableDeletionPendingFilePath()
            {
                string parentDirectoryPath = Path.GetDirectoryName(addinFileUpdate.InstalledFilePath);
                string oldFileName = Path.GetFileName(addinFileUpdate.InstalledFilePath);
                string newFilePath = addinFileUpdate.InstalledFilePath;
                string newFileName = Path.GetFileName(newFilePath);
                int nextNewFileVersion = 0;
                while (File.Exists(newFilePath))
                {
                    nextNewFileVersion++;
                    newFileName = string.Format("{0}{1}.{2}", oldFileName, deletionPendingFileSuffix, nextNewFileVersion);
                    newFilePath = Path.Combine(parentDirectoryPath, newFileName);
                }
                return newFilePath;
            }
        }

        /// <summary>
        /// Decides whether an extracted file should replace its installed counterpart, reading both
        /// files from disk on each call.
        /// </summary>
        private class UpdateFileChecker
        {
            private AddinFileUpdate addinFileUpdate;

            public UpdateFileChecker(AddinFileUpdate addinFileUpdate)
            {
                this.addinFileUpdate = addinFileUpdate;
            }

            /// <summary>
            /// Follows e_lfanew at 0x3C to the "PE\0\0" signature and reads the optional-header
            /// magic. In the PE format, the CLR runtime header directory lies at byte 208 (PE32) or
            /// 224 (PE32+) of the optional header, which starts 24 bytes after the signature, so
            /// the offsets are 232 and 248. A non-zero value there marks a managed assembly.
            /// </summary>
            private bool IsManagedAssembly(string filePath)
            {
                const ushort ExpectedLfanew = 128;
                const uint PESignature = 0x00004550; // "PE\0\0"
                const ushort CLRRuntimeHeaderRVA = 232;
                const ushort CLRRuntimeHeaderRVA_64 = 248;

                using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // A file shorter than the 64-byte DOS header cannot hold the e_lfanew field at
                    // 0x3C.
                    if (stream.Length < 64)
                    {
                        return false;
                    }
                    stream.Position = 0x3C;
                    uint lfanew = reader.ReadUInt32();
                    if (lfanew == 0)
                    {
                        lfanew = ExpectedLfanew;
                    }
                    // Requires 256 bytes past the header start, so the 4-byte read at lfanew + 248
                    // stays inside the file.
                    if (lfanew > stream.Length - 256)
                    {
                        return false;
                    }
                    stream.Position = lfanew;
                    if (reader.ReadUInt32() != PESignature)
                    {
                        return false;
                    }
                    // IMAGE_FILE_HEADER
                    stream.Position += 20;
                    // After the 4-byte signature and the 20-byte file header, the stream sits on
                    // the optional-header magic that tells PE32 from PE32+.
                    ushort magic = reader.ReadUInt16();
                    ushort clrHeaderOffset;
                    switch (magic)
                    {
                        case 0x10B: // PE32
                            clrHeaderOffset = (ushort)(lfanew + CLRRuntimeHeaderRVA);
                            break;
                        case 0x20B: // PE32+
                            clrHeaderOffset = (ushort)(lfanew + CLRRuntimeHeaderRVA_64);
                            break;
                        default:
                            return false;
                    }
                    stream.Position = clrHeaderOffset;
                    // A zero RVA in the CLR runtime header directory means the image has no
                    // managed metadata.
                    if (reader.ReadUInt32() == 0)
                    {
                        return false;
                    }
                    return true;
                }
            }

            private ProcessorArchitecture GetAssemblyArchitecture(string filePath)
            {
                // Reads the processor architecture from the assembly manifest without loading the
                // assembly into the process.
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(filePath);
                return assemblyName.ProcessorArchitecture;
            }

            /// <summary>
            /// Native files always pass. If an installed file exists, the update must match its
            /// architecture exactly, so an X86 installed assembly rejects an MSIL replacement. A
            /// new MSIL file is always accepted, and a new platform-specific file must match the
            /// bitness of this process.
            /// </summary>
            public bool IsCorrectArchitecture()
            {
                if (!IsManagedAssembly(addinFileUpdate.UpdateFilePath))
                {
                    return true;
                }

                ProcessorArchitecture updatedArchitecture = GetAssemblyArchitecture(addinFileUpdate.UpdateFilePath);
                ProcessorArchitecture architecture;
                if (File.Exists(addinFileUpdate.InstalledFilePath))
                {
                    architecture = GetAssemblyArchitecture(addinFileUpdate.InstalledFilePath);
                }
                else if (updatedArchitecture == ProcessorArchitecture.MSIL)
                {
                    // A new AnyCPU assembly loads in a process of either architecture.
                    return true;
                }
                else
                {
                    architecture = (Environment.Is64BitProcess) ? ProcessorArchitecture.Amd64 : ProcessorArchitecture.X86;
                }
                return updatedArchitecture == architecture;
            }

            public bool IsInstalledFileDifferent()
            {
                if (string.IsNullOrEmpty(addinFileUpdate.UpdateFilePath) ||
                    string.IsNullOrEmpty(addinFileUpdate.InstalledFilePath))
                {
                    return false;
                }

                if (!File.Exists(addinFileUpdate.UpdateFilePath))
                {
                    return false;
                }

                if (!File.Exists(addinFileUpdate.InstalledFilePath))
                {
                    return true;
                }

                // Compares MD5 digests of the full contents; equal digests mean the installed file
                // is treated as up to date.
                byte[] updateFileHash = GetFileHash(addinFileUpdate.UpdateFilePath);
                byte[] installedFileHash = GetFileHash(addinFileUpdate.InstalledFilePath);

                return !updateFileHash.SequenceEqual(installedFileHash);
            }

            private byte[] GetFileHash(string filePath)
            {
                using (var md5 = MD5.Create())
                {
                    using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return md5.ComputeHash(fileStream);
                    }
                }
            }

            public bool IsUpdateFileNewer()
            {
                if (!File.Exists(addinFileUpdate.InstalledFilePath))
                {
                    return true;
                }

                Version updateFileVersion = GetFileVersion(addinFileUpdate.UpdateFilePath);
                Version installedFileVersion = GetFileVersion(addinFileUpdate.InstalledFilePath);

                return updateFileVersion > installedFileVersion;
            }

            private Version GetFileVersion(string filePath)
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                // Returns null when all four numeric parts are zero and there is no version
                // string, as for a file without version data.
                if (versionInfo.FileMajorPart == 0 &&
                    versionInfo.FileMinorPart == 0 &&
                    versionInfo.FileBuildPart == 0 &&
                    versionInfo.FilePrivatePart == 0 &&
                    String.IsNullOrEmpty(versionInfo.FileVersion))
                {
                    return null;
                }
                return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
            }
        }
    }
}
