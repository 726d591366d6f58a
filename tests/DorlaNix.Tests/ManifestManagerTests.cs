/*
 * Drives ManifestManager's install, patch, stop and pause flows against FakeHost servers that
 * serve a JSON manifest and file bodies. Entry builds a manifest record with the path, an optional
 * download URL, the uppercase hex MD5 and the byte size of the content. Local files live under
 * ConfigFileVariables.InstallDirectory. The tests show which entries are fetched or skipped, that
 * failures throw and release the manager, that paths leaving the install directory are refused,
 * and that stop and pause act on a download in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DorlaNix.data;
using DorlaNix.data.main;
using Xunit;

namespace DorlaNix.Tests
{
    public class ManifestManagerTests : LauncherTestBase
    {
        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// With an empty url the file is requested by its path; the first test shows a set url is
        /// requested instead.
        /// </summary>
        private static string Entry(string path, byte[] content, string url = "") =>
            $"{{\"path\":\"{path}\",\"url\":\"{url}\",\"hash\":\"{Convert.ToHexString(MD5.HashData(content))}\",\"size\":{content.Length}}}";

        private static string Manifest(params string[] entries) => "{\"Manifest\":[" + string.Join(",", entries) + "]}";

        /// <summary>
        /// Serves known paths relative to the host root; any other request gets a 404.
        /// </summary>
        private static FakeHost Host(Dictionary<string, byte[]> files) => new FakeHost((context, _) =>
            files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body)
                ? FakeHost.Reply(context, 200, body)
                : FakeHost.Reply(context, 404, "not served"));

        /// <summary>
        /// Streams the file in 4096-byte chunks with a 20 ms pause after each, so a download lasts
        /// long enough to stop or pause partway; 64 chunks take more than a second. Every write
        /// sends a full chunk, so callers pass lengths that are multiples of 4096.
        /// </summary>
        private static FakeHost SlowHost(byte[] content) => new FakeHost(async (context, _) =>
        {
            if (context.Request.Url.AbsolutePath == "/manifest.json")
            {
                await FakeHost.Reply(context, 200, Manifest(Entry("big.dat", content)));
                return;
            }

            context.Response.ContentLength64 = content.Length;
            for (int offset = 0; offset < content.Length; offset += 4096)
            {
                await context.Response.OutputStream.WriteAsync(content, offset, 4096);
                await context.Response.OutputStream.FlushAsync();
                await Task.Delay(20);
            }
        });

        private string Local(string path) => Path.Combine(ConfigFileVariables.InstallDirectory, path);

        [Fact]
        public async Task Install_downloads_missing_and_invalid_files_and_skips_valid_and_runtime_files()
        {
            var game = Bytes("game data");
            var valid = Bytes("valid");
            var resized = Bytes("0123456789");
            var rehashed = Bytes("abcd");
            // valid.dat matches its entry, size.dat has the wrong length, and hash.dat has the
            // right length but the wrong content.
            File.WriteAllBytes(Local("valid.dat"), valid);
            File.WriteAllText(Local("size.dat"), "0123");
            File.WriteAllText(Local("hash.dat"), "wxyz");
            using var host = Host(new Dictionary<string, byte[]>
            {
                ["manifest.json"] = Bytes(Manifest(
                    Entry("bin/game.dat", game, "remote/game.bin"), Entry("valid.dat", valid), Entry("size.dat", resized),
                    Entry("hash.dat", rehashed), Entry("logs/client.log", game), Entry("crashreport.txt", game))),
                ["remote/game.bin"] = game,
                ["size.dat"] = resized,
                ["hash.dat"] = rehashed
            });
            LauncherClientVariables.clientWebhostURL = host.Url;
            var progress = new ProgressRecorder();

            await ManifestManager.CheckAndUpdateFiles(progress);

            // valid.dat is not fetched, and logs/client.log and crashreport.txt are skipped
            // although missing; the game file comes from its url rather than its path.
            Assert.Equal(new[] { "GET /manifest.json", "GET /remote/game.bin", "GET /size.dat", "GET /hash.dat" }, host.Requests);
            Assert.Equal(game, File.ReadAllBytes(Local("bin/game.dat")));
            Assert.Equal(resized, File.ReadAllBytes(Local("size.dat")));
            Assert.Equal(rehashed, File.ReadAllBytes(Local("hash.dat")));
            Assert.Equal("Completed", progress.Last.DownloadStatus);
            // A successful install sets isInstalled.
            Assert.True(ConfigFileVariables.isInstalled);
        }

        [Fact]
        public async Task Failed_install_throws_and_frees_the_manager_for_the_next_operation()
        {
            using var host = Host(new Dictionary<string, byte[]>
            {
                ["manifest.json"] = Bytes(Manifest(Entry("game.dat", Bytes("expected")))),
                ["game.dat"] = Bytes("tampered")
            });
            LauncherClientVariables.clientWebhostURL = host.Url;

            // The served bytes don't match the manifest hash, so the file is rejected after
            // transfer.
            var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => ManifestManager.CheckAndUpdateFiles(new ProgressRecorder()));
            Assert.StartsWith("Downloaded file failed validation", invalid.Message);
            // Checked before another operation starts, to show a failure releases the manager.
            Assert.False(ManifestManager.IsOperationRunning);

            // This host serves no patch_manifest.json, so the 404 surfaces as HttpRequestException
            // and isInstalled stays false.
            await Assert.ThrowsAsync<HttpRequestException>(() => ManifestManager.RunPatchUpdate(new ProgressRecorder()));
            Assert.False(ConfigFileVariables.isInstalled);

            var content = Bytes("outside");
            using var outsideHost = Host(new Dictionary<string, byte[]>
            {
                ["manifest.json"] = Bytes(Manifest(Entry("../outside.dat", content, "outside.dat"))),
                ["outside.dat"] = content
            });
            LauncherClientVariables.clientWebhostURL = outsideHost.Url;

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ManifestManager.CheckAndUpdateFiles(new ProgressRecorder()));
            Assert.StartsWith("Manifest path is outside the install directory", refused.Message);
            Assert.False(File.Exists(Path.Combine(Root, "outside.dat")));
        }

        [Fact]
        public async Task Patch_is_required_for_a_changed_file_until_the_update_applies_it()
        {
            // Locally patch.dat is v1 while the patch manifest lists v2, so a patch counts as
            // required until RunPatchUpdate writes v2.
            var patch = Bytes("patch v2");
            File.WriteAllText(Local("patch.dat"), "patch v1");
            using var host = Host(new Dictionary<string, byte[]>
            {
                ["patch_manifest.json"] = Bytes(Manifest(Entry("patch.dat", patch))),
                ["patch.dat"] = patch
            });
            LauncherClientVariables.clientWebhostURL = host.Url;
            var progress = new ProgressRecorder();

            Assert.True(await ManifestManager.CheckPatchRequired(progress));
            await ManifestManager.RunPatchUpdate(progress);

            Assert.False(await ManifestManager.CheckPatchRequired(progress));
            Assert.Equal(patch, File.ReadAllBytes(Local("patch.dat")));
        }

        [Fact]
        public async Task Stop_cancels_a_running_download_and_reports_stopped()
        {
            // 256 KiB of zeros sent in 64 chunks.
            using var host = SlowHost(new byte[64 * 4096]);
            LauncherClientVariables.clientWebhostURL = host.Url;
            var progress = new ProgressRecorder();

            var install = ManifestManager.CheckAndUpdateFiles(progress);
            // Waiting for bytes to arrive makes the stop hit an active transfer.
            await progress.WaitFor(report => report.DownloadStatus == "Downloading" && report.TotalBytesDownloaded > 0);
            Assert.True(ManifestManager.CanStop);
            ManifestManager.StopActiveOperation();

            // The stop surfaces as OperationCanceledException, reports Stopped, releases the
            // manager and leaves isInstalled false.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
            Assert.Equal("Stopped", progress.Last.DownloadStatus);
            Assert.False(ManifestManager.IsOperationRunning);
            Assert.False(ConfigFileVariables.isInstalled);
        }

        [Fact]
        public async Task Pause_holds_the_download_until_resume()
        {
            // Bytes cycle through 0 to 255, so the final comparison catches dropped or reordered
            // chunks.
            var content = Enumerable.Range(0, 32 * 4096).Select(i => (byte)i).ToArray();
            using var host = SlowHost(content);
            LauncherClientVariables.clientWebhostURL = host.Url;
            var progress = new ProgressRecorder();

            var install = ManifestManager.CheckAndUpdateFiles(progress);
            await progress.WaitFor(report => report.TotalBytesDownloaded > 0);
            ManifestManager.PauseActiveOperation();
            Assert.True(ManifestManager.CanResume);
            // The first wait lets any read already in flight report; the count is then compared
            // after a second wait to show nothing moved while paused.
            await Task.Delay(300);
            var heldAt = progress.Last.TotalBytesDownloaded;
            await Task.Delay(300);

            Assert.False(install.IsCompleted);
            Assert.Equal(heldAt, progress.Last.TotalBytesDownloaded);

            // Resuming completes the same download with identical content.
            ManifestManager.ResumeActiveOperation();
            await install;
            Assert.Equal("Completed", progress.Last.DownloadStatus);
            Assert.Equal(content, File.ReadAllBytes(Local("big.dat")));
        }
    }
}
