/*
 * Provides shared test helpers, and test parallelization is turned off because the base class
 * rewrites the launcher's static folders and session for every test. A base class points those
 * folders at a per-instance temporary root and clears the session both on construction and on
 * dispose. A recorder collects progress reports under a lock and polls until one matches. A
 * loopback HTTP host logs each request line and passes its body to a caller-supplied handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DorlaNix.data;
using DorlaNix.data.auth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorlaNix.Tests
{
    /// <summary>
    /// Points the launcher's static folders at a fresh temporary folder and forgets the session.
    /// </summary>
    public abstract class LauncherTestBase : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "dorlanix-tests-" + Guid.NewGuid().ToString("N"));

        protected LauncherTestBase()
        {
            LauncherClientVariables.LaunchPadDirectory = Path.Combine(Root, "LaunchPad");
            ConfigFileVariables.InstallDirectory = Path.Combine(Root, "Elvanix");
            Directory.CreateDirectory(LauncherClientVariables.LaunchPadDirectory);
            Directory.CreateDirectory(ConfigFileVariables.InstallDirectory);
            // Reset so an install flag set by an earlier test does not carry over.
            ConfigFileVariables.isInstalled = false;
            LauncherSession.Clear();
        }

        public void Dispose()
        {
            LauncherSession.Clear();
            Directory.Delete(Root, true);
        }
    }

    public sealed class ProgressRecorder : IProgress<ContentViewModel>
    {
        public List<ContentViewModel> Reports { get; } = new List<ContentViewModel>();

        public void Report(ContentViewModel value)
        {
            lock (Reports)
                Reports.Add(value);
        }

        public ContentViewModel Last
        {
            // Throws if nothing has been reported yet, since the index becomes -1.
            get { lock (Reports) return Reports[Reports.Count - 1]; }
        }

        public async Task WaitFor(Func<ContentViewModel, bool> match)
        {
            // There are 200 polls at 25 ms each, so it waits about five seconds before giving up.
            for (int i = 0; i < 200; i++)
            {
                lock (Reports)
                    if (Reports.Exists(r => match(r)))
                        return;
                await Task.Delay(25);
            }
            throw new TimeoutException("No matching progress report.");
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 at a free port; each request goes to the handler.
    /// </summary>
    public sealed class FakeHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";
        public List<string> Requests { get; } = new List<string>();

        public FakeHost(Func<HttpListenerContext, string, Task> handler)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // This throws once Dispose closes the listener, which ends the accept loop.
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }

                    // Each request runs on its own task, so a slow handler does not hold up
                    // accepting the next one.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                            lock (Requests)
                                Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]}".TrimEnd());
                            await handler(context, body);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // The response is closed in finally so the client gets an answer even
                            // when the handler throws.
                            try { context.Response.Close(); } catch { }
                        }
                    });
                }
            });
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static Task Reply(HttpListenerContext context, int status, string body)
        {
            return Reply(context, status, Encoding.UTF8.GetBytes(body));
        }

        public static async Task Reply(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            // The length is set before writing so the response is sent with a fixed
            // Content-Length.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
