/*
 * Reads a remote JSON version file, picks its last Launcher entry, and installs that release when
 * its version is higher than the configured launcher version or when ElvanixLauncher.exe is
 * missing from the directory two levels above the running program. CheckForUpdater loads the
 * config, calls DownloadAndApplyUpdate, and on success stores the new version and saves the
 * config. DownloadAndApplyUpdate fetches the zip, extracts it into an "update" folder beside the
 * program, and calls ApplyUpdate, which copies the extracted tree over that same two-levels-up
 * directory. GetAncestorDirectory computes that shared target for both the executable check and
 * the copy.
 */
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System;
using System.Collections.Generic;

namespace DorlaNix.data.main
{
    /// <summary>
    /// One release in the version file. Version must parse as System.Version, because
    /// CheckForUpdater compares it with the configured launcher version.
    /// </summary>
    public class UpdateEntry
    {
        public string? Version { get; set; }
        public string? UpdateUrl { get; set; }
    }

    /// <summary>
    /// Root of the version JSON. Only the Launcher list is read here, and its last element is taken
    /// as the newest release.
    /// </summary>
    public class UpdateFile
    {
        public List<UpdateEntry>? LaunchPad { get; set; }
        public List<UpdateEntry>? Launcher { get; set; }
    }

    public static class LauncherUpdater
    {
        private static readonly string VersionFileUrl =
            "https://updates.example/launcher/data/version.json";

        public static async Task<UpdateEntry?> CheckForUpdater()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // This is the same directory that ApplyUpdate copies into, so the executable check and
            // the install look at one folder.
            var targetDir = GetAncestorDirectory(baseDir, 2);
            var exePath = Path.Combine(targetDir, "ElvanixLauncher.exe");

            using var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true
            });

            try
            {
                var raw = await client.GetStringAsync(VersionFileUrl);
                var updateFile = JsonConvert.DeserializeObject<UpdateFile>(raw);
                var entries = updateFile?.Launcher;

                // A missing or empty Launcher list skips the update and returns null.
                if (entries != null && entries.Count > 0)
                {
                    // The file's own ordering decides which entry counts as newest, because the
                    // code takes the last one without sorting.
                    var latest = entries[entries.Count - 1];

                    // The config is loaded before launcherVersion is read, so the comparison uses
                    // the stored value.
                    ConfigManager.LoadConfig();

                    // new Version throws on a null or malformed string, and the catch below turns
                    // that into a null result. A missing executable forces the install even when
                    // the versions are equal.
                    if (new Version(latest.Version) > new Version(ConfigFileVariables.launcherVersion) ||
                        !File.Exists(exePath))
                    {
                        // If the install fails, the config is saved without changing the version,
                        // so the next check tries the same release again.
                        if (await DownloadAndApplyUpdate(latest.UpdateUrl))
                        {
                            ConfigFileVariables.launcherVersion = latest.Version;
                            ConfigManager.SaveConfig();
                            return latest;
                        }
                        else
                        {
                            ConfigManager.SaveConfig();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when no update is needed, when both download attempts fail, or when any
            // exception occurs, including a network or JSON failure.
            return null;
        }

        public static async Task<bool> DownloadAndApplyUpdate(string updateUrl)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var extractPath = Path.Combine(baseDir, "update");
            var tempZipPath = Path.Combine(baseDir, "Launcher_Update.zip");
            var zipCopyPath = Path.Combine(Path.GetTempPath(), "launcher_update_copy.zip");
            // At most two attempts are made. Any exception, including one thrown by ApplyUpdate,
            // waits 1.5 seconds and moves on to the next attempt.
            int attempt = 1;

            while (attempt <= 2)
            {
                try
                {
                    using var client = new HttpClient(new HttpClientHandler
                    {
                        AllowAutoRedirect = true
                    });

                    // The response body is streamed straight to disk instead of being read into
                    // memory.
                    using (var stream = await client.GetStreamAsync(updateUrl))
                    using (var fileStream = new FileStream(
                        tempZipPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        await stream.CopyToAsync(fileStream);
                    }

                    // Extraction works from a copy in the temp folder, and the download beside the
                    // program is deleted.
                    File.Copy(tempZipPath, zipCopyPath, true);
                    File.Delete(tempZipPath);

                    // ZipFile.ExtractToDirectory without an overwrite flag throws when a target
                    // file already exists, so any earlier update folder is removed first. The
                    // short delay follows the delete.
                    if (Directory.Exists(extractPath))
                    {
                        Directory.Delete(extractPath, true);
                        await Task.Delay(500);
                    }

                    ZipFile.ExtractToDirectory(zipCopyPath, extractPath);
                    await ApplyUpdate(extractPath);
                    return true;
                }
                catch (Exception)
                {
                    await Task.Delay(1500);
                }

                attempt++;
            }

            return false;
        }

        /// <summary>
        /// Walks up one parent per level. For example, "C:\Games\App\bin" with levelsUp 2 gives
        /// "C:\Games". Asking for a level above the root, such as 1 from "C:\", throws
        /// InvalidOperationException.
        /// </summary>
        public static string GetAncestorDirectory(string startPath, int levelsUp)
        {
            string current = startPath;

            for (int i = 0; i < levelsUp; i++)
            {
                var parent = Directory.GetParent(current)?.FullName;
                if (parent == null)
                    throw new InvalidOperationException("Cannot move up beyond root directory.");

                current = parent;
            }

            return current;
        }

        public static async Task ApplyUpdate(string updateDir)
        {
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Uses the same two-levels-up target as CheckForUpdater.
            var launchPadDir = GetAncestorDirectory(exeDir, 2);
            var tempZipPath = Path.Combine(Path.GetTempPath(), "Launcher_Update.zip");
            var zipBackupPath = Path.Combine(Path.GetTempPath(), "launcher_update_copy.zip");

            await Task.Delay(1000);

            // A missing update folder returns without copying and without reporting an error.
            if (!Directory.Exists(updateDir))
                return;

            var files = Directory.GetFiles(updateDir, "*", SearchOption.AllDirectories);

            // Each extracted file keeps its relative path under the target, missing folders are
            // created, and existing files are overwritten.
            foreach (var file in files)
            {
                var relativePath = Path.GetRelativePath(updateDir, file);
                var targetPath = Path.Combine(launchPadDir, relativePath);
                var targetDir = Path.GetDirectoryName(targetPath);

                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir!);

                File.Copy(file, targetPath, true);
            }

            // Cleanup errors are swallowed, so a completed copy still counts as a successful
            // update.
            try
            {
                if (Directory.Exists(updateDir))
                    Directory.Delete(updateDir, true);

                if (File.Exists(tempZipPath))
                    File.Delete(tempZipPath);

                if (File.Exists(zipBackupPath))
                    File.Delete(zipBackupPath);
            }
            catch (Exception)
            {
            }
        }
    }
}
