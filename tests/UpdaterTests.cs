/*
 * Tests the Updater end to end against a local HTTP server. Each flow test builds an Updater with
 * NewUpdater and hands it to Run, which calls StartUpdate and records every notification string
 * and UpdateSteps value until Finished arrives. The test then checks those messages and steps, the
 * files in Updater.TempDir and the server's request log. NewUpdater puts the "url;version" file in
 * the served folder and clears stale files in TempDir before the Updater starts. The remaining
 * tests call static helpers directly: version comparison, finding the local app in the current
 * directory, and size formatting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RenbeTor.Updater.Tests
{
    /// <summary>
    /// Runs the Updater's flow as UpdateWindow does, against an HTTP server on 127.0.0.1 that serves a temp folder.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own server,
        /// folder and port, and Dispose removes them afterwards.
        /// </summary>
        private readonly FileServer server = new FileServer();

        public void Dispose()
        {
            server.Dispose();
        }

        #region update flow

        [Fact]
        public void CheckEndsUpToDateOrNewerThanRemote()
        {
            var equal = NewUpdater("CheckEqualApp", "1.0.0.0", "1.0.0.0");
            Assert.Contains("CheckEqualApp Is up to date", Run(equal).Notifications);
            Assert.Equal(new Version(1, 0, 0, 0), equal.RemoteVersionInfo);

            var older = NewUpdater("CheckOlderApp", "2.0.0.0", "1.0.0.0");
            Assert.Contains("CheckOlderApp Is newer than the remote version", Run(older).Notifications);
        }

        [Fact]
        public void DownloadFetchesTheInstallerOnce()
        {
            // Seed 1 makes the bytes repeatable, and the byte-for-byte comparison below shows that
            // the whole body arrived.
            var installer = new byte[200000];
            new Random(1).NextBytes(installer);
            File.WriteAllBytes(Path.Combine(server.Folder, "DownloadAppSetup.exe"), installer);

            var run = Run(NewUpdater("DownloadApp", "1.0.0.0", "2.0.0.0"));
            Assert.Equal(installer, File.ReadAllBytes(Updater.TempDir + "DownloadAppSetup.exe"));
            Assert.Contains(run.Notifications, n => n.StartsWith("Data received"));
            Assert.Contains(UpdateSteps.KillRenbeTorwork, run.Steps);

            var again = Run(new Updater { AppName = "DownloadApp", RemoteVersionInfoFileName = server.Url + "DownloadApp.txt", LocalVersionInfo = new Version(1, 0, 0, 0) });
            Assert.Contains(UpdateSteps.KillRenbeTorwork, again.Steps);
            Assert.Single(server.Requests, "GET /DownloadAppSetup.exe");
        }

        [Fact]
        public void ErrorsEndWithTheirMessage()
        {
            // The version file is served but no installer exists, so the download gets a 404.
            Assert.Contains("Cannot get update file", Run(NewUpdater("NoInstallerApp", "1.0.0.0", "2.0.0.0")).Notifications);
            // A null remote version means no version file is written, so fetching it fails.
            Assert.Contains("Cannot get version info", Run(NewUpdater("NoVersionFileApp", "1.0.0.0", null)).Notifications);

            var noRemote = NewUpdater("NoRemoteApp", "1.0.0.0", "2.0.0.0");
            noRemote.RemoteVersionInfoFileName = "";
            Assert.Contains("Remote version info not set", Run(noRemote).Notifications);

            Assert.Contains("Local version info not set", Run(NewUpdater("NoLocalApp", null, "2.0.0.0")).Notifications);
        }

        [Fact]
        public void CancelWhileCheckingDownloadsNothing()
        {
            File.WriteAllBytes(Path.Combine(server.Folder, "CancelAppSetup.exe"), new byte[10]);
            var updater = NewUpdater("CancelApp", "1.0.0.0", "2.0.0.0");

            // The callback runs inside the notification handler, so the cancel happens while the
            // check is in progress. The test then requires no GET request on the server and no
            // installer in TempDir.
            var run = Run(updater, n => { if (n == "Checking for new version") updater.CancelUpdate(); });
            Assert.Contains("Update cancelled", run.Notifications);
            Assert.DoesNotContain(server.Requests, r => r.StartsWith("GET"));
            Assert.False(File.Exists(Updater.TempDir + "CancelAppSetup.exe"));
        }

        #endregion

        #region version, local app and sizes

        [Fact]
        public void MajorMinorAndRevisionDecideBeforeBuild()
        {
            // Local revision 5 is above remote revision 0, so the remote is older even though its
            // build, 9, is above 0.
            Assert.Equal(Results.RemoteVersionIsOlder, NewUpdater("RuleOlderApp", "1.2.0.5", "1.2.9.0").CheckForNewVersion());
            // Major, minor and revision are equal, so build 4 against 3 decides that the remote is
            // newer.
            Assert.Equal(Results.RemoteVersionIsNewer, NewUpdater("RuleNewerApp", "1.2.3.0", "1.2.4.0").CheckForNewVersion());
        }

        [Fact]
        public void LocalAppIsFoundInTheCurrentDirectory()
        {
            var folder = Directory.CreateTempSubdirectory("updater-app").FullName;
            var fileVersion = new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "3.4.5.6" });
            var app = new PersistedAssemblyBuilder(new AssemblyName("RenbeTorApp"), typeof(object).Assembly, new[] { fileVersion });
            app.DefineDynamicModule("RenbeTorApp");
            app.Save(Path.Combine(folder, "RenbeTorApp.exe"));

            var current = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is restored in finally even when an
            // assertion fails.
            Directory.SetCurrentDirectory(folder);
            try
            {
                Assert.Equal(new Version(3, 4, 5, 6), Updater.GetLocalVersion());
                Assert.Equal("RenbeTorApp", Updater.GetAppName());
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PrettySizes()
        {
            var culture = CultureInfo.CurrentCulture;
            // The invariant culture fixes the decimal separator as "."; 1536 is 1.5 × 1024, which
            // gives "1.5 KB".
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("0.0 bytes", Updater.ToPrettySizeString(0));
                Assert.Equal("1.5 KB", Updater.ToPrettySizeString(1536));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        #endregion

        #region helpers

        /// <summary>
        /// Deletes the app's files in Updater.TempDir, serves its version file (none if remoteVersion is null)
        /// with the line "installer-url;version", and sets up an Updater as UpdateWindow does.
        /// </summary>
        private Updater NewUpdater(string appName, string localVersion, string remoteVersion)
        {
            // TempDir outlives a single test, so files left by earlier runs are removed;
            // File.Delete does not throw when the file is missing.
            File.Delete(Updater.TempDir + appName + ".txt");
            File.Delete(Updater.TempDir + appName + "Setup.exe");
            // The version file holds a single line, the installer's full URL and the version
            // joined by ';'.
            if (remoteVersion != null)
                File.WriteAllText(Path.Combine(server.Folder, appName + ".txt"), server.Url + appName + "Setup.exe;" + remoteVersion);

            return new Updater
            {
                AppName = appName,
                RemoteVersionInfoFileName = server.Url + appName + ".txt",
                LocalVersionInfo = localVersion == null ? null : new Version(localVersion)
            };
        }

        /// <summary>
        /// Starts the update and waits for UpdateSteps.Finished.
        /// </summary>
        private static (List<string> Notifications, List<UpdateSteps> Steps) Run(Updater updater, Action<string> onNotification = null)
        {
            var notifications = new List<string>();
            var steps = new List<UpdateSteps>();
            // The events can be raised off the test thread, so this event wakes the wait below,
            // and the lock on notifications guards both lists.
            var finished = new ManualResetEventSlim();
            updater.UpdateNotification += (sender, e) =>
            {
                lock (notifications) notifications.Add(e.Notification);
                onNotification?.Invoke(e.Notification);
            };
            updater.UpdateProgressChanged += (sender, e) =>
            {
                lock (notifications) steps.Add(e.CurrentStep);
                if (e.CurrentStep == UpdateSteps.Finished) finished.Set();
            };

            updater.StartUpdate();
            // Fails the test if Finished does not arrive within 30 seconds; the copies are taken
            // under the lock so later events cannot change the result.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(30)));
            lock (notifications) return (notifications.ToList(), steps.ToList());
        }

        /// <summary>
        /// Serves the files of a temp folder on 127.0.0.1 at a free port: HEAD with Content-Length, a missing file with 404.
        /// </summary>
        private sealed class FileServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public string Folder { get; } = Directory.CreateTempSubdirectory("updater-server").FullName;
            public string Url { get; }
            public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

            public FileServer()
            {
                // Binding port 0 lets the OS pick a free port, which is read back and then
                // released for HttpListener to take.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // The serve loop runs on the thread pool and is never awaited; it ends when
                // Dispose closes the listener.
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, and returning here ends
                    // the loop.
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }

                    // Every request is logged as "METHOD /path", which is what the tests look for
                    // in Requests.
                    Requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                    var file = Path.Combine(Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (!File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        var bytes = File.ReadAllBytes(file);
                        // Content-Length is also set for HEAD requests, so a HEAD call reports the
                        // file size without sending a body.
                        context.Response.ContentLength64 = bytes.Length;
                        if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(bytes);
                    }
                    // Closing the response sends it, including a 404 that has no body.
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                // Closes the listener first, which stops Serve, then deletes the served folder.
                listener.Close();
                Directory.Delete(Folder, true);
            }
        }

        #endregion
    }
}
