/*
 * Tests the server status reader against a one-shot TCP listener on loopback, and the launcher
 * self-updater against a FakeHost serving an in-memory zip. The updater test checks that the
 * extracted file lands two directories above the application base directory. It also checks that a
 * locked target file makes the update report false, and the target folder is deleted afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DorlaNix.data;
using DorlaNix.data.main;
using Xunit;

namespace DorlaNix.Tests
{
    public class ServerTests
    {
        [Fact]
        public async Task Status_reads_state_and_connected_count_from_the_status_port()
        {
            // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
            var statusPort = new TcpListener(IPAddress.Loopback, 0);
            statusPort.Start();
            LauncherClientVariables.serverAddress = "127.0.0.1";
            LauncherClientVariables.serverPingPort = ((IPEndPoint)statusPort.LocalEndpoint).Port;
            // The server task writes the XML and then disposes the client, closing the stream; the
            // reader reads to the end, so it returns only after that close.
            var answer = Task.Run(async () =>
            {
                using var client = await statusPort.AcceptTcpClientAsync();
                var xml = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><zoneServer><name>Core</name><status>up</status>" +
                    "<users><connected>12</connected><cap>3000</cap></users><uptime>600</uptime></zoneServer>";
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(xml));
            });

            var (status, connected) = await Status.GetServerStatusAsync();
            await answer;
            statusPort.Stop();

            Assert.Equal("up", status);
            Assert.Equal(12, connected);
        }

        [Fact]
        public async Task Launcher_update_zip_is_copied_two_levels_above_the_base_directory()
        {
            var zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and
            // disposal is what writes out the finished zip.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("dorlanix-update-test/ElvanixLauncher.txt").Open()))
                writer.Write("launcher 2.0");
            using var host = new FakeHost((context, _) => FakeHost.Reply(context, 200, zip.ToArray()));
            var target = Path.Combine(LauncherUpdater.GetAncestorDirectory(AppDomain.CurrentDomain.BaseDirectory, 2), "dorlanix-update-test");

            try
            {
                Assert.True(await LauncherUpdater.DownloadAndApplyUpdate(host.Url + "Launcher_Update.zip"));
                Assert.Equal("launcher 2.0", File.ReadAllText(Path.Combine(target, "ElvanixLauncher.txt")));

                // FileShare.None holds an exclusive lock, so overwriting fails and
                // DownloadAndApplyUpdate returns false instead of throwing.
                using (new FileStream(Path.Combine(target, "ElvanixLauncher.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.False(await LauncherUpdater.DownloadAndApplyUpdate(host.Url + "Launcher_Update.zip"));
            }
            finally
            {
                if (Directory.Exists(target))
                    Directory.Delete(target, true);
            }
        }
    }
}
