/*
 * Downloads JSON manifests from the configured webhost and checks each listed file in the install
 * directory by existence, size and MD5, then downloads only the files that differ, reporting
 * progress as ContentViewModel snapshots. CheckAndUpdateFiles and RunPatchUpdate both go through
 * RunManagedOperationAsync, which allows one operation at a time. It owns the cancellation source,
 * resets the byte counters and stopwatch, and runs ApplyManifestAsync. CheckPatchRequired only
 * scans and runs outside that guard. Pause, resume and stop change shared static state: PauseGate
 * holds the download loop, and cancellation ends it. Each report is kept in lastProgress so that
 * pause, resume and stop can send the last figures again with a new status.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DorlaNix.data.main
{
    /// <summary>
    /// Describes a single manifest entry.
    ///
    /// Supported fields:
    /// - path: required, relative install path
    /// - name: optional, display name
    /// - url: optional, remote path relative to the manifest webhost base
    /// - hash: optional MD5
    /// - size: optional byte size used for initial/fallback progress and verification
    /// </summary>
    public sealed class ManifestFile
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Compared case-insensitively with lowercase hex MD5 output. A blank value skips the hash
        /// check.
        /// </summary>
        public string Hash { get; set; } = string.Empty;
        /// <summary>
        /// Zero or less means unknown: FileNeedsDownload skips the size comparison, and the file
        /// adds nothing to the byte total.
        /// </summary>
        public long Size { get; set; }
    }

    /// <summary>
    /// Wrapper type matching the current JSON contract: { "Manifest": [ ... ] }
    /// </summary>
    public sealed class ManifestData
    {
        /// <summary>
        /// Can be null after deserialization. NormalizeManifest turns that into an empty list.
        /// </summary>
        public List<ManifestFile> Manifest { get; set; }
    }

    /// <summary>
    /// Handles manifest-driven downloads, repair scans, and patch delivery.
    /// </summary>
    public static class ManifestManager
    {
        /// <summary>
        /// One client is shared by the manifest and file downloads.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Guards the creation and clearing of activeOperationCts, which also acts as the flag that
        /// allows only one operation at a time.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Starts signalled. Reset makes later Wait calls in the download loop block until Set is
        /// called.
        /// </summary>
        private static readonly ManualResetEventSlim PauseGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Runs for the whole operation and is not stopped on pause, so the reported speed is an
        /// average that includes paused and scanning time.
        /// </summary>
        private static readonly Stopwatch OperationStopwatch = new Stopwatch();

        private static CancellationTokenSource activeOperationCts;
        /// <summary>
        /// Receives ReportCurrent snapshots. It is null outside an operation, so pause and stop
        /// messages then go nowhere.
        /// </summary>
        private static IProgress<ContentViewModel> activeProgress;
        private static long currentTotalBytesToDownload;
        private static long currentTotalBytesDownloaded;

        private const string BaseManifestName = "manifest.json";
        private const string PatchManifestName = "patch_manifest.json";

        /// <summary>
        /// Raised with a null sender on start, end, pause, resume and stop, on whichever thread
        /// made the change.
        /// </summary>
        public static event EventHandler OperationStateChanged;

        public static bool IsOperationRunning
        {
            get
            {
                lock (SyncRoot)
                {
                    // Turns false as soon as Stop cancels the source, before the finally block
                    // clears it.
                    return activeOperationCts != null && !activeOperationCts.IsCancellationRequested;
                }
            }
        }
        public static bool IsPaused { get; private set; }
        public static bool CanPause => IsOperationRunning && !IsPaused;
        public static bool CanResume => IsOperationRunning && IsPaused;
        public static bool CanStop => IsOperationRunning;

        /// <summary>
        /// Downloads and validates base files from the current game/base manifest.
        /// Missing files are downloaded. Existing files are size/hash checked when possible.
        /// </summary>
        public static async Task CheckAndUpdateFiles(IProgress<ContentViewModel> progress, ContentViewModel boundItem = null)
        {
            // Throws InvalidOperationException if another operation is running. A stop reaches the
            // caller as OperationCanceledException.
            await RunManagedOperationAsync(progress, async cancellationToken =>
            {
                await ApplyManifestAsync(BaseManifestName, progress, cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true when at least one patch manifest file is missing or fails size/hash validation.
        /// </summary>
        public static async Task<bool> CheckPatchRequired(IProgress<ContentViewModel> progress)
        {
            // Uses CancellationToken.None and does not register as a managed operation, so Stop
            // cannot cancel it and it can run while a download is active.
            var manifest = NormalizeManifest(await DownloadManifestAsync(PatchManifestName, CancellationToken.None).ConfigureAwait(false));
            if (manifest.Count == 0)
            {
                Report(progress, "No patch entries found.", 0, 0, "Idle", 0, 0, 0, false);
                return false;
            }

            // Returns true at the first file that needs downloading, so later files are not
            // checked.
            foreach (var file in manifest)
            {
                var filePath = BuildLocalPath(file);
                Report(progress, $"Checking: {GetDisplayName(file)}", file.Size, 0, "Checking for updates", 0, 0, 0, false);

                if (FileNeedsDownload(filePath, file))
                {
                    Report(progress, $"Update available: {GetDisplayName(file)}", file.Size, file.Size, "Update available", 0, 0, 0, false);
                    return true;
                }
            }

            Report(progress, "Game is up to date.", 0, 0, "Ready", 0, 0, 0, false);
            return false;
        }

        /// <summary>
        /// Applies patch_manifest.json from the webhost base. Files can include a remote URL or path,
        /// a local install path, a name, an expected MD5 hash, and an optional byte size for accurate ETA.
        /// </summary>
        public static async Task RunPatchUpdate(IProgress<ContentViewModel> progress, ContentViewModel boundItem = null)
        {
            await RunManagedOperationAsync(progress, async cancellationToken =>
            {
                await ApplyManifestAsync(PatchManifestName, progress, cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        public static void PauseActiveOperation()
        {
            if (!IsOperationRunning || IsPaused)
                return;

            IsPaused = true;
            // The loop finishes its current read and then blocks at PauseGate.Wait before writing
            // that chunk, so a pause takes effect within one buffer.
            PauseGate.Reset();
            ReportCurrent("Paused");
            RaiseOperationStateChanged();
        }

        public static void ResumeActiveOperation()
        {
            if (!IsOperationRunning || !IsPaused)
                return;

            IsPaused = false;
            PauseGate.Set();
            ReportCurrent("Downloading");
            RaiseOperationStateChanged();
        }

        public static void StopActiveOperation()
        {
            CancellationTokenSource cts;
            lock (SyncRoot)
            {
                cts = activeOperationCts;
            }

            if (cts == null)
                return;

            ReportCurrent("Stopping");
            // Opening the gate lets a paused loop continue to its cancellation check. Wait also
            // observes the token, so either path ends the wait.
            PauseGate.Set();

            // The finally block of the running operation may already have disposed the source, and
            // Cancel would then throw. That exception is swallowed.
            try
            {
                cts.Cancel();
            }
            catch
            {
            }

            RaiseOperationStateChanged();
        }

        private static async Task RunManagedOperationAsync(IProgress<ContentViewModel> progress, Func<CancellationToken, Task> operation)
        {
            lock (SyncRoot)
            {
                // A second concurrent call fails here without touching the running operation's
                // state.
                if (activeOperationCts != null)
                    throw new InvalidOperationException("A download operation is already running.");

                activeOperationCts = new CancellationTokenSource();
                activeProgress = progress;
                IsPaused = false;
                PauseGate.Set();
                currentTotalBytesToDownload = 0L;
                currentTotalBytesDownloaded = 0L;
                OperationStopwatch.Reset();
                OperationStopwatch.Start();
            }

            RaiseOperationStateChanged();

            try
            {
                await operation(activeOperationCts.Token).ConfigureAwait(false);
                // Both totals are set to the planned byte count so the UI shows a full bar on
                // completion.
                Report(progress, "Ready.", 0, 0, "Completed", currentTotalBytesToDownload, currentTotalBytesToDownload, 0, false);
            }
            catch (OperationCanceledException)
            {
                // Reuses the last file size and remaining bytes so the stopped view keeps its
                // figures. The exception is rethrown. Other exceptions propagate without a final
                // report.
                Report(progress, "Download stopped.", lastProgress.FileSize, lastProgress.BytesRemaining, "Stopped", currentTotalBytesToDownload, currentTotalBytesDownloaded, CalculateSpeedBytesPerSecond(), true);
                throw;
            }
            finally
            {
                // Clearing the source lets the next operation start, and Set makes sure no thread
                // stays blocked on the gate.
                lock (SyncRoot)
                {
                    OperationStopwatch.Stop();
                    activeOperationCts?.Dispose();
                    activeOperationCts = null;
                    activeProgress = null;
                    IsPaused = false;
                    PauseGate.Set();
                }

                RaiseOperationStateChanged();
            }
        }

        private static async Task ApplyManifestAsync(string manifestName, IProgress<ContentViewModel> progress, CancellationToken cancellationToken)
        {
            Report(progress, "Downloading manifest...", 0, 0, "Preparing", 0, 0, 0, false);

            // An empty, unparseable or all-invalid manifest throws, which ends the operation with
            // an error.
            var manifest = NormalizeManifest(await DownloadManifestAsync(manifestName, cancellationToken).ConfigureAwait(false));
            if (manifest.Count == 0)
                throw new InvalidOperationException($"Manifest was empty or invalid: {manifestName}");

            // Existing files are size-checked and hashed before any download starts, so this scan
            // reads every present file once.
            var filesToInstall = manifest
                .Where(file => FileNeedsDownload(BuildLocalPath(file), file))
                .ToList();

            // Sums the manifest sizes of the pending files. For example, sizes 100, 0 and 50 give
            // 150, because the unknown size counts as zero.
            currentTotalBytesToDownload = filesToInstall.Sum(file => Math.Max(0L, file.Size));
            currentTotalBytesDownloaded = 0L;

            // Even with nothing to download, the install is marked complete and the config is
            // saved.
            if (filesToInstall.Count == 0)
            {
                ConfigFileVariables.isInstalled = true;
                ConfigManager.SaveConfig();
                Report(progress, "Ready.", 0, 0, "Completed", 0, 0, 0, false);
                return;
            }

            foreach (var file in filesToInstall)
            {
                // Cancellation and pause are checked between files as well as between chunks.
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.Wait(cancellationToken);

                var localFilePath = BuildLocalPath(file);
                var directory = Path.GetDirectoryName(localFilePath);
                var displayName = GetDisplayName(file);

                Report(progress, $"Checking: {displayName}", file.Size, 0, "Checking files", currentTotalBytesToDownload, currentTotalBytesDownloaded, CalculateSpeedBytesPerSecond(), true);

                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                await DownloadFileWithProgressAsync(BuildDownloadUrl(file), localFilePath, file, progress, cancellationToken).ConfigureAwait(false);

                // Each file is checked again after download. A size or hash mismatch throws and
                // stops the remaining downloads.
                if (FileNeedsDownload(localFilePath, file))
                    throw new InvalidOperationException($"Downloaded file failed validation: {displayName}");
            }

            ConfigFileVariables.isInstalled = true;
            ConfigManager.SaveConfig();
        }

        private static async Task<ManifestData> DownloadManifestAsync(string manifestFileName, CancellationToken cancellationToken)
        {
            var manifestUrl = CombineUrl(LauncherClientVariables.clientWebhostURL, manifestFileName);
            // GetStringAsync throws on a non-success HTTP status.
            var json = await HttpClient.GetStringAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            var manifest = JsonConvert.DeserializeObject<ManifestData>(json);

            // A JSON body of literal null deserializes to null and is rejected here.
            if (manifest == null)
                throw new InvalidOperationException($"Unable to parse manifest: {manifestFileName}");

            return manifest;
        }

        private static async Task DownloadFileWithProgressAsync(string url, string destination, ManifestFile manifestFile, IProgress<ContentViewModel> progress, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
            // rather than buffered in memory.
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // Throws HttpRequestException on a non-2xx status, which ends the whole operation.
            response.EnsureSuccessStatusCode();

            // Prefer the manifest size when available because it lets the UI show
            // stable progress/ETA even on simple webhosts that do not send Content-Length.
            var totalBytes = manifestFile.Size > 0
                ? manifestFile.Size
                : response.Content.Headers.ContentLength.GetValueOrDefault();
            var displayName = GetDisplayName(manifestFile);

            using var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var fileStream = new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true);

            // The buffer size matches the FileStream buffer passed above.
            var buffer = new byte[81920];
            int bytesRead;
            long totalReadForFile = 0;
            // Snapshot of the overall count before this file, so the running total is this value
            // plus the bytes read for the file.
            long totalDownloadedBeforeFile = currentTotalBytesDownloaded;

            Report(progress, $"Downloading: {displayName}", totalBytes, totalBytes, "Downloading", currentTotalBytesToDownload, totalDownloadedBeforeFile, CalculateSpeedBytesPerSecond(), true);

            // ReadAsync returns 0 at the end of the body, which ends the loop.
            while ((bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.Wait(cancellationToken);

                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalReadForFile += bytesRead;

                // Clamped at zero when the body is longer than expected. For example, a total of
                // 1000 with 1200 bytes read reports 0 remaining. With no size known, totalBytes is
                // 0 and remaining stays 0.
                var remaining = Math.Max(0L, totalBytes - totalReadForFile);
                currentTotalBytesDownloaded = totalDownloadedBeforeFile + totalReadForFile;
                Report(progress, $"Downloading: {displayName}", totalBytes, remaining, IsPaused ? "Paused" : "Downloading", currentTotalBytesToDownload, currentTotalBytesDownloaded, CalculateSpeedBytesPerSecond(), true);
            }

            // Flushed before the final report. The file is closed when the method returns and the
            // using statements dispose it.
            await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            currentTotalBytesDownloaded = totalDownloadedBeforeFile + totalReadForFile;
            Report(progress, $"Downloaded: {displayName}", totalBytes, 0, "Downloaded", currentTotalBytesToDownload, currentTotalBytesDownloaded, CalculateSpeedBytesPerSecond(), true);
        }

        private static double CalculateSpeedBytesPerSecond()
        {
            var seconds = OperationStopwatch.Elapsed.TotalSeconds;
            // Returns 0 during the first quarter second and before any bytes arrive, which avoids
            // huge values from tiny elapsed times.
            if (seconds <= 0.25 || currentTotalBytesDownloaded <= 0)
                return 0;

            // Average over the whole operation. For example, 10,000,000 bytes after 4 seconds
            // gives 2,500,000 bytes per second.
            return currentTotalBytesDownloaded / seconds;
        }

        private static List<ManifestFile> NormalizeManifest(ManifestData manifest)
        {
            // Drops null entries and entries with a blank path. A null wrapper or a null list
            // gives an empty list.
            return manifest?.Manifest?
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Path))
                .ToList() ?? new List<ManifestFile>();
        }

        private static bool FileNeedsDownload(string localFilePath, ManifestFile file)
        {
            // Ignored runtime files are never downloaded, even when missing or different.
            if (ShouldIgnoreRuntimeFile(localFilePath))
                return false;

            if (!File.Exists(localFilePath))
                return true;

            var fi = new FileInfo(localFilePath);

            // A size mismatch returns true without hashing, which saves reading the file.
            if (file.Size > 0 && fi.Length != file.Size)
                return true;

            // The hash is computed only when the manifest supplies one.
            if (!string.IsNullOrWhiteSpace(file.Hash) && !VerifyFileHash(localFilePath, file.Hash))
                return true;

            return false;
        }

        private static bool ShouldIgnoreRuntimeFile(string filePath)
        {
            var fileName = Path.GetFileName(filePath);

            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            // Matching is case-insensitive. Any .log, .dmp or .mdmp file, or any name containing
            // "crash" (for example "CrashReporter.exe"), is skipped.
            var lower = fileName.ToLowerInvariant();

            if (lower == "swgelvanix_d3d9.log")
                return true;

            if (lower.EndsWith(".log"))
                return true;

            if (lower.EndsWith(".dmp"))
                return true;

            if (lower.EndsWith(".mdmp"))
                return true;

            if (lower.Contains("crash"))
                return true;

            return false;
        }

        private static bool VerifyFileHash(string filePath, string expectedHash)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                // The shared modes let the file be opened while another process still has it open
                // for writing or deletion.
                using var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);

                using var md5 = MD5.Create();

                var hashBytes = md5.ComputeHash(stream);
                // BitConverter gives "AB-CD-..." form, which becomes "abcd...". The comparison
                // ignores case, so an uppercase manifest hash also matches.
                var hex = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

                return string.Equals(hex, expectedHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                // Files like swgelvanix_d3d9.log may stay open while the game runs.
                // Ignore runtime log/crash files instead of treating the launcher as broken.
                if (ShouldIgnoreRuntimeFile(filePath))
                    return true;

                // Any other IOException propagates out of FileNeedsDownload and ends the current
                // operation or scan.
                throw;
            }
        }

        private static string BuildLocalPath(ManifestFile file)
        {
            // The trailing separator keeps the prefix check from accepting a sibling folder such
            // as "C:\Game2" when the install folder is "C:\Game".
            var installDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ConfigFileVariables.InstallDirectory)) + Path.DirectorySeparatorChar;
            var localPath = Path.GetFullPath(Path.Combine(installDirectory, file.Path));
            // Paths such as "..\x" or absolute paths resolve outside the install folder and throw
            // instead of being written.
            if (!localPath.StartsWith(installDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Manifest path is outside the install directory: {file.Path}");

            return localPath;
        }

        private static string BuildDownloadUrl(ManifestFile file)
        {
            // Url takes precedence over Path. Both are relative to the webhost base, and
            // backslashes in Path go into the URL unchanged.
            var remotePath = string.IsNullOrWhiteSpace(file.Url) ? file.Path : file.Url;
            return CombineUrl(LauncherClientVariables.clientWebhostURL, remotePath);
        }

        private static string GetDisplayName(ManifestFile file)
        {
            // Falls back to the file name part of Path when Name is blank.
            return string.IsNullOrWhiteSpace(file.Name) ? Path.GetFileName(file.Path) : file.Name;
        }

        /// <summary>
        /// Joins with exactly one slash: "base/" and "/a/b.bin" give "base/a/b.bin". A null part
        /// becomes empty, so a null base gives "/a".
        /// </summary>
        private static string CombineUrl(string baseUrl, string relativePath)
        {
            var left = (baseUrl ?? string.Empty).TrimEnd('/');
            var right = (relativePath ?? string.Empty).TrimStart('/');
            return $"{left}/{right}";
        }

        /// <summary>
        /// The fileName argument carries the message text shown to the user. lastProgress is
        /// updated even when progress is null.
        /// </summary>
        private static void Report(IProgress<ContentViewModel> progress, string fileName, long fileSize, long bytesRemaining, string status, long totalBytesToDownload, long totalBytesDownloaded, double speedBytesPerSecond, bool showTransferDetails)
        {
            var viewModel = new ContentViewModel
            {
                FileName = fileName,
                FileSize = fileSize,
                BytesRemaining = bytesRemaining,
                DownloadStatus = status,
                TotalBytesToDownload = totalBytesToDownload,
                TotalBytesDownloaded = totalBytesDownloaded,
                DownloadSpeedBytesPerSecond = speedBytesPerSecond,
                TransferDetailsVisibility = showTransferDetails ? Visibility.Visible : Visibility.Collapsed
            };

            lastProgress = viewModel;
            progress?.Report(viewModel);
        }

        /// <summary>
        /// Copies the last snapshot with only the status changed and sends it to the active
        /// operation's progress sink.
        /// </summary>
        private static void ReportCurrent(string status)
        {
            var viewModel = new ContentViewModel
            {
                FileName = lastProgress.FileName,
                FileSize = lastProgress.FileSize,
                BytesRemaining = lastProgress.BytesRemaining,
                DownloadStatus = status,
                TotalBytesToDownload = lastProgress.TotalBytesToDownload,
                TotalBytesDownloaded = lastProgress.TotalBytesDownloaded,
                DownloadSpeedBytesPerSecond = lastProgress.DownloadSpeedBytesPerSecond,
                TransferDetailsVisibility = lastProgress.TransferDetailsVisibility
            };

            lastProgress = viewModel;
            activeProgress?.Report(viewModel);
        }

        private static void RaiseOperationStateChanged()
        {
            OperationStateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Placeholder snapshot, so ReportCurrent and the stopped report have values before any
        /// real report.
        /// </summary>
        private static ContentViewModel lastProgress = new ContentViewModel
        {
            FileName = "Waiting for launcher activity...",
            FileSize = 0,
            BytesRemaining = 0,
            DownloadStatus = "Idle",
            TotalBytesToDownload = 0,
            TotalBytesDownloaded = 0,
            DownloadSpeedBytesPerSecond = 0,
            TransferDetailsVisibility = Visibility.Collapsed
        };
    }
}
