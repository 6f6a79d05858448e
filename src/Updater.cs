/*
 * Runs a staged update on a BackgroundWorker. It reads a version file from the temp directory or a
 * remote location, compares that version with the local one, downloads the installer named in the
 * file into a temp directory, asks running instances of the application to close, then runs the
 * installer and waits for it. Each stage sets CurrentStep and CurrentStepProgress and raises both
 * events synchronously on the worker thread. Both downloads use one shared WebClient started
 * asynchronously; its completion handler writes AsyncDownloadResult, which the worker polls every
 * 100 ms. A single finally block turns every outcome into a message and a Finished event.
 */
using System;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace RenbeTor.Updater
{
    /// <summary>
    /// Provides methods for updating a local version of the RenbeTorwork application.
    /// </summary>
    public class Updater
    {
        #region ApplicationParameter

        /// <summary>
        /// These keys are compared against lowercased command-line keys, so they must stay
        /// lowercase.
        /// </summary>
        public static readonly string ParameterPrefix_Version = "version";
        public static readonly string ParameterPrefix_AppName = "appname";
        public static readonly string ParameterPrefix_Autostart = "autostart";
        public static readonly string ParameterPrefix_RemotePath = "remotepath";

        #endregion

        #region VersionAndNewsFiles

        private static readonly string RemoteVersionFilePath = "https://updates.example/";
        public static readonly string RemoteVersionFileName_TMConfigurator = "TMConfiguratorV4.txt";
        public static readonly string RemoteVersionFileName_DriveRecorder = "DriveRecorderV4.txt";

        #endregion


        #region static members

        /// <summary>
        /// Becomes true once the temp directory is known to exist, after which TempDir skips the
        /// file-system check. It is static, so all instances share it.
        /// </summary>
        public static bool TempDirCheckExistsOnce = false;

        /// <summary>
        /// Cached result of InitAppInfo. It stays null until an executable is found, so a failed
        /// search is repeated on the next call.
        /// </summary>
        private static FileVersionInfo AppInfo = null;
        #endregion

        /// <summary>
        /// The window reads this at the Finished event. The worker sets it to Undefined at start
        /// and to UpdateSuccessful or UpdateCancelled in its finally block.
        /// </summary>
        public Results UpdateResult;

        #region properties

        /// <summary>
        /// Shared by the version-file download and the installer download. WebClient runs one
        /// operation at a time, and the sequential stages keep that rule.
        /// </summary>
        private WebClient WebClient { get; set; }

        /// <summary>
        /// Counts the members of UpdateSteps, so adding a step changes the total shown by the
        /// window.
        /// </summary>
        private int TotalSteps { get { return Enum.GetValues(typeof(UpdateSteps)).Length;  } }
        private UpdateSteps CurrentStep { get; set; }
        private int CurrentStepProgress { get; set; }

        public Version LocalVersionInfo { get; set; }
        public Version RemoteVersionInfo { get; private set; }

        /// <summary>
        /// contains the full path for the remote update file
        /// </summary>
        private string RemoteUpdateFileFullName { get; set; }
        /// <summary>
        /// returns the name of the remote update file
        /// </summary>
        private string RemoteUpdateFileName { get { return Path.GetFileName(RemoteUpdateFileFullName); } }
        /// <summary>
        /// uri string of the remote version file name
        /// </summary>
        public string RemoteVersionInfoFileName { get; set; }

        public static string TempDir
        {
            get
            {
                // Path under the system temp folder ending in a backslash, so callers append file
                // names directly.
                var tempDir = Path.GetTempPath() + "RenbeTorwork\\";
                if (!TempDirCheckExistsOnce)
                {
                    if (!Directory.Exists(tempDir))
                        Directory.CreateDirectory(tempDir);
                    // The flag becomes true only if the directory exists after the attempt. An
                    // exception from CreateDirectory propagates to whoever read TempDir.
                    TempDirCheckExistsOnce = Directory.Exists(tempDir);
                }
                return tempDir;
            }
        }

        /// <summary>
        /// for file names and remote path
        /// i.e. TMConfigurator for TMConfigurator.exe, TMConfigurator.txt
        /// </summary>
        public string AppName { get; set; }

        #endregion

        #region constructors / destructor

        public Updater()
        {
            // The progress and completion handlers feed the polling loops in DownloadUpdateFile
            // and GetVersionInfo.
            WebClient = new WebClient();
            WebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
            WebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadFileCompleted);
            WebClient.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/55.0.2883.87 Safari/537.36");

            updateWorker.DoWork += updateWorker_DoWork;
            // Needed for CancelAsync to set CancellationPending; without it,
            // BackgroundWorker.CancelAsync throws InvalidOperationException.
            updateWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Each stage is reported before its work starts, and CancellationPending is checked only
        /// after that report. Cancellation is therefore noticed only between stages or inside the
        /// download polling loops. Every return inside try still runs the finally block.
        /// </summary>
        void updateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            UpdateResult = Results.Undefined;

            Results result = Results.OK;

            // try it
            try
            {
                CurrentStep = UpdateSteps.Start;
                CurrentStepProgress = 0;
                RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_StartingUpdate);

                CurrentStep = UpdateSteps.Initializing;
                CurrentStepProgress = 0;
                RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_Initialising);

                // The checks run in this order, so a temp directory failure is reported before a
                // missing remote path or local version.
                if (!PrepareTempDir())
                {
                    result = Results.CouldNotCreateTempDir;
                    return;
                }

                if(string.IsNullOrEmpty(RemoteVersionInfoFileName))
                {
                    result = Results.RemoteVersionInfoNotSet;
                    return;
                }

                if (LocalVersionInfo == null)
                {
                    result = Results.LocalVersionInfoNotSet;
                    return;
                }

                CurrentStep = UpdateSteps.CheckForNewVersion;
                CurrentStepProgress = 0;
                RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_CheckForNewVersion);
                if (updateWorker.CancellationPending)
                {
                    result = Results.UpdateCancelled;
                    return;
                }                
                // Any result other than RemoteVersionIsNewer skips the remaining stages and goes
                // to finally, but the 100% report with the version-found message is sent first in
                // every case.
                result = CheckForNewVersion();
                CurrentStepProgress = 100;
                RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_VersionInfoFound);

                if (result == Results.RemoteVersionIsNewer)
                {
                    CurrentStep = UpdateSteps.DownloadUpdate;
                    CurrentStepProgress = 0;
                    RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_DownloadUpdate);
                    if (updateWorker.CancellationPending)
                    {
                        result = Results.UpdateCancelled;
                        return;
                    }                    
                    result = DownloadUpdateFile();
                    // Only a fresh or already present installer continues. DownloadUpdateFileFail
                    // and Error have no case here and reach finally, where they get the generic
                    // error message.
                    switch(result)
                    {
                        case Results.DownloadUpdateFileSuccess:
                        case Results.UpdateFileAlreadyDownloaded:
                            CurrentStep = UpdateSteps.KillRenbeTorwork;
                            CurrentStepProgress = 0;
                            RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_ClosingSF);
                            if (updateWorker.CancellationPending)
                            {
                                result = Results.UpdateCancelled;
                                return;
                            }
                            // Any result other than OK, including the user choosing Cancel in the
                            // close prompt, ends the run.
                            result = KillRenbeTorwork();
                            if (result != Results.OK) return;
                            CurrentStep = UpdateSteps.InstallUpdate;
                            CurrentStepProgress = 0;
                            RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_InstallingUpdate);
                            if (updateWorker.CancellationPending)
                            {
                                result = Results.UpdateCancelled;
                                return;
                            }                            
                            // Launches the installer from the temp directory under the file name
                            // taken from the version file's first usable line.
                            var process = new Process() { StartInfo = new ProcessStartInfo(TempDir + RemoteUpdateFileName) };
                            process.Start();
                            RaiseUpdateNotificationAndProgressEvent(Properties.Resources.str_WaitingForFinish);
                            process.WaitForExit();

                            // Exit code 0 counts as success; every other code is reported as
                            // cancelled.
                            result = process.ExitCode == 0 ? Results.UpdateSuccessful : Results.UpdateCancelled;
                            UpdateResult = result;
                            break;
                    }
                }
            }
            catch
            {
                // Any exception thrown in a stage becomes Results.Error and the generic update
                // error message.
                result = Results.Error;
            }
            finally
            {
                CurrentStep = UpdateSteps.Finished;
                CurrentStepProgress = 100;

                var message = string.Empty;

                // Maps each result to a user message. Unlisted results, such as
                // DownloadUpdateFileFail or CouldNotCreateTempDir, get the generic error text
                // followed by the enum member name.
                switch(result)
                {
                    case Results.RemoteVersionInfoNotSet:
                        message = Properties.Resources.str_RemoteVersionInfoNotSet;
                        break;
                    case Results.CannotGetVersionInfo:
                        message = Properties.Resources.str_CannotGetVersionInfo;
                        break;
                    case Results.CannotGetUpdateFile:
                        message = Properties.Resources.str_CannotGetUpdateFile;
                        break;
                    case Results.RemoteVersionIsEqual:
                        message = AppName + " " + Properties.Resources.str_IsUpToDate;
                        break;
                    case Results.RemoteVersionIsOlder:
                        message = AppName + " " + Properties.Resources.str_IsNewerThanRemote;
                        break;
                    case Results.UpdateSuccessful:
                        message = Properties.Resources.str_UpdateSuccessful;
                        break;
                    case Results.UpdateCancelled:
                        message = Properties.Resources.str_UpdateCancelled;
                        break;
                    case Results.CouldNotKillSF:
                        message = Properties.Resources.str_CouldNotClose + AppName;
                        break;
                    case Results.Error:
                        message = Properties.Resources.str_UpdateError;
                        break;
                    case Results.LocalVersionInfoNotSet:
                        message = Properties.Resources.str_LocalVersionNotSet;
                        break;
                    default:
                        message = Properties.Resources.str_Error + result.ToString();
                        break;
                }
                // Collapses every outcome into two values before the final event, so the window
                // only has to choose between closing and re-enabling Start.
                UpdateResult = (result == Results.UpdateSuccessful) ? Results.UpdateSuccessful : Results.UpdateCancelled;
                RaiseUpdateNotificationAndProgressEvent(message);
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Starts an update check and performs all steps, if checks and file downloads were successful.
        /// </summary>
        public void StartUpdate()
        {
            // A call made while the worker is running is ignored.
            if(!updateWorker.IsBusy)updateWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Cancels an ongoing update process.
        /// </summary>
        public void CancelUpdate()
        {
            // The download is cancelled first so that the polling loops can end, and then the
            // worker is flagged.
            if(WebClient.IsBusy)WebClient.CancelAsync();
            if(updateWorker.IsBusy) updateWorker.CancelAsync();            
        }
        #endregion

        #region private methods

        #region version methods

        /// <summary>
        /// Compares two given versions.
        /// </summary>
        /// <param name="l"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        private int compareVersions(Version l, Version r)
        {
            // compare major and minor at first
            var lr = new Version(l.Major, l.Minor, 0, Math.Max(l.Revision, 0));
            var rr = new Version(r.Major, r.Minor, 0, Math.Max(r.Revision, 0));            
            var result = lr.CompareTo(rr);
            if(0 == result)result = l.CompareTo(r);
            return result;
        }
        /// <summary>
        /// Gets version information of remote installation file and compares this with local Version information.
        /// </summary>
        /// <returns></returns>
        public Results CheckForNewVersion()
        {
            // A failed Uri parse or an exception while fetching returns Error. RemoteVersionInfo
            // is assigned here as a side effect, and the window displays it afterwards.
            try
            {
                var uri = new Uri(RemoteVersionInfoFileName);
                RemoteVersionInfo = GetVersionInfo(uri);
            }
            catch
            {
                return Results.Error;
            }

            if (RemoteVersionInfo == null)
                return Results.CannotGetVersionInfo;

            // The worker has already checked that LocalVersionInfo is non-null before this stage
            // runs.
            var versionCompare = compareVersions(LocalVersionInfo, RemoteVersionInfo);
            if (versionCompare < 0)
                return Results.RemoteVersionIsNewer;
            if (versionCompare > 0)
                return Results.RemoteVersionIsOlder;
            if (versionCompare == 0)
                return Results.RemoteVersionIsEqual;
            return Results.OK;
        }


        /// <summary>
        /// Downloads the update file, if the file has not been downloaded before.
        /// </summary>
        /// <returns></returns>
        public Results DownloadUpdateFile()
        {
            try
            {
                // RemoteUpdateFileFullName is set while GetVersionInfo parses the version file, so
                // this method must run after CheckForNewVersion.
                var uri = new Uri(RemoteUpdateFileFullName);

                if (!CheckIfFileExists(uri))
                    return Results.CannotGetUpdateFile;
                
                var remoteFileLength = GetFileLength(uri);
                // Only lengths are compared: an installer already in the temp directory with the
                // same size as the remote Content-Length is reused. If the server sends no length,
                // the remote value is -1 and the file is always downloaded.
                if (remoteFileLength >= 0 && remoteFileLength == GetFileLength(TempDir + RemoteUpdateFileName))
                    return Results.UpdateFileAlreadyDownloaded;

                // Set before the download starts so the loop below waits even before
                // WebClient.IsBusy turns true; the completion handler replaces it.
                AsyncDownloadResult = Results.DownloadFileInProgress;                

                if (DownloadFileAsync(uri, TempDir + RemoteUpdateFileName) == Results.DownloadFileFailed)
                    return Results.DownloadUpdateFileFail;

                // Leaves the loop on cancellation, or once the client is idle and the completion
                // handler has recorded a result.
                while (!updateWorker.CancellationPending &&
                        (WebClient.IsBusy || AsyncDownloadResult == Results.DownloadFileInProgress))
                {
                    Thread.Sleep(100);
                }                
                // Only a completion recorded as cancelled or failed counts as a failed download.
                return AsyncDownloadResult == Results.DownloadFileCancelled ? Results.DownloadUpdateFileFail : Results.DownloadUpdateFileSuccess;
            }
            catch
            {
                return Results.Error;
            }
        }
        #endregion

        #region local app information
        /// <summary>
        /// Try to find an exe file of RenbeTorwork in the current directory and reads its FileVersionInfo.
        /// </summary>
        /// <returns></returns>
        private static bool InitAppInfo()
        {
            try
            {
                // Searches only the top level of the current working directory. The first
                // executable in GetFiles order whose OriginalFilename contains the marker text is
                // cached.
                var files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.exe", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    var info = FileVersionInfo.GetVersionInfo(file);
                    
                    // check if file version info is related to RenbeTorwork
                    if (info.OriginalFilename != null && info.OriginalFilename.Contains("RenbeTorApp"))
                    {
                        AppInfo = info;
                        return true;
                    }
                }
            }
            catch
            {
                // catch all
            }
            return false;
        }

        /// <summary>
        /// returns the remote path for application version control and updates
        /// </summary>
        /// <returns></returns>
        public static string GetRemotePath()
        {
            return RemoteVersionFilePath;
        }

        /// <summary>
        /// Returns the local version.
        /// </summary>
        /// <returns></returns>
        public static Version GetLocalVersion()
        {
            if (AppInfo == null)
            {
                if (!InitAppInfo())
                    return null;
            }
           
            // Parses the FileVersion string; a null or malformed value throws.
            return new Version(AppInfo.FileVersion);
        }

        /// <summary>
        /// Returns the name of the application without extension.
        /// </summary>
        /// <returns></returns>
        public static string GetAppName()
        {
            if (AppInfo == null)
            {
                if (!InitAppInfo())
                    return null;
            }

            // FileVersionInfo.FileName is a full path, so this returns the executable's name
            // without folder or extension.
            return Path.GetFileNameWithoutExtension(AppInfo.FileName);
        }

        #endregion

        #region Helper Methods        

        /// <summary>
        /// Gets the version information of the remote setup file.
        /// </summary>
        /// <returns></returns>
        private Version GetVersionInfo(Uri uri)
        {
            // The version file is read from TempDir as AppName + ".txt" whatever the remote file
            // is called, whether it was copied or downloaded.
            var localFileName = TempDir + AppName + ".txt";            

            bool copiedLocal = false;            
            try
            {   // from temp dir                
                // A temp-directory file that has the remote version file's name takes precedence
                // over a download; it is copied over the local name and used as it is. Any failure
                // here falls back to downloading.
                var remoteFileName = String.IsNullOrEmpty(uri.OriginalString) ? RemoteVersionFileName_TMConfigurator : Path.GetFileName(uri.OriginalString);
                var fileNameInTemp = TempDir + remoteFileName;
                if (File.Exists(fileNameInTemp))
                {
                    File.Copy(fileNameInTemp, localFileName, true);
                    copiedLocal = true;
                }
            }
            catch { } // catch it all

            if (!copiedLocal)
            {
                if (!CheckIfFileExists(uri))
                    return null;

                // Uses the same start-then-poll pattern as DownloadUpdateFile and shares
                // AsyncDownloadResult with it.
                AsyncDownloadResult = Results.DownloadFileInProgress;                
                if (DownloadFileAsync(uri, localFileName) == Results.DownloadFileFailed)
                    return null;

                while (!updateWorker.CancellationPending &&
                        (WebClient.IsBusy || AsyncDownloadResult == Results.DownloadFileInProgress))
                {
                    // wait
                    Thread.Sleep(100);
                }

                // Only a recorded success continues, so a cancellation during an unfinished
                // download also returns null here.
                if (AsyncDownloadResult != Results.DownloadFileSuccess)
                    return null;
            }
            try            
            {
                var lines = File.ReadAllLines(localFileName);
                // Each line is "installer location;version", and any further fields are ignored.
                // The first line with at least two fields decides. RemoteUpdateFileFullName is set
                // from that line before its version is parsed, and a parse failure is caught and
                // yields null. Example: "...;4.1.2" gives version 4.1.2.
                foreach (var line in lines)
                {
                    var split = line.Split(';');
                    if(split.Length>= 2)
                    {
                        RemoteUpdateFileFullName = split[0];
                        var version = new Version(split[1]);
                        if (version != null)
                        {                            
                            return version;
                        }
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Start downloading file.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        private Results DownloadFileAsync(Uri url, string filename)
        {
            try
            {
                // Returns as soon as the download starts. Only failures to start, such as a busy
                // client, are caught here; download errors arrive later in
                // OnDownloadFileCompleted.
                WebClient.DownloadFileAsync(url, filename);
                return Results.OK;
            }
            catch
            {
            }
            return Results.DownloadFileFailed;
        }
        /// <summary>
        /// Downloads file.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        private Results DownloadFile(Uri url, string filename)
        {
            try
            {
                WebClient.DownloadFile(url, filename);
            }
            catch
            {
                return Results.DownloadFileFailed;
            }
            return Results.DownloadFileSuccess;
        }
        /// <summary>
        /// Kills all RenbeTorwork processes.
        /// </summary>
        /// <returns></returns>
        private Results KillRenbeTorwork()
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    // Matches by process name containing AppName, so any process whose name
                    // includes it gets the prompt. When AppName is empty, no process matches.
                    if (ProcessIsRenbeTorwork(p) && !p.HasExited)
                    {
                        // The prompt is shown from the worker thread and blocks the update until
                        // the user answers.
                        if(System.Windows.MessageBox.Show(
                            string.Format(Properties.Resources.str_ClosingAppMessage, AppName,Properties.Resources.str_OK, Properties.Resources.str_Cancel),
                            Properties.Resources.str_Closing + AppName, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.Cancel)
                        {
                            return Results.UpdateCancelled;
                        }

                        // CloseMainWindow only asks the process to close and returns false when it
                        // has no main window, which ends with CouldNotKillSF. WaitForExit here has
                        // no timeout.
                        if (p.CloseMainWindow())
                        {
                            p.WaitForExit();
                        }
                        else
                        {
                            return Results.CouldNotKillSF;
                        }
                    }
                }
                return Results.OK;
            }
            catch { }
            // Exceptions while enumerating or querying processes also end as CouldNotKillSF.
            return Results.CouldNotKillSF;
        }
        /// <summary>
        /// Checks if a given process is possibly a RenbeTorwork process.
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        private bool ProcessIsRenbeTorwork(Process process)
        {
            if (String.IsNullOrEmpty(AppName)) return false;
            return process.ProcessName.Contains(AppName);
        }

        /// <summary>
        /// Checks if a file exists at a given Uri.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool CheckIfFileExists(Uri url)
        {
            // Sends a HEAD request. An http response must have status 200, a file-scheme response
            // counts as existing, and any other response type or a failed request counts as
            // missing.
            using(var response = GetResponse(url, "HEAD"))
            {
                if( response != null)
                {
                    if( response is HttpWebResponse)
                    {
                        return (response as HttpWebResponse).StatusCode == HttpStatusCode.OK;
                    }
                    else if(response is FileWebResponse)
                    {
                        return true;
                    }
                }
            }
            return false;  
        }
        /// <summary>
        /// returns length of a file specified as an uri string
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static long GetFileLength(Uri uri)
        {
            using(var response = GetResponse(uri, "HEAD"))
            {
                long length = -1;
                // Reads the Content-Length header; if the header is absent or unparsable, the
                // result is -1.
                if(response != null && long.TryParse(response.Headers.Get("Content-Length"), out length))
                {
                    return length;
                }
            }
            return -1;
        }
        /// <summary>
        /// returns length of a file by name
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static long GetFileLength(string fileName)
        {
            try
            {
                // Returns -1 for a missing or unreadable file. The caller also requires a
                // non-negative remote length, so this -1 never counts as a match.
                if (!File.Exists(fileName)) return -1;                
                var info = new FileInfo(fileName);
                return info.Length;
            }
            catch { }
            return -1;
        }

        private static WebResponse GetResponse(Uri url, string method)
        {
            // WebRequest.Create picks the request type by URI scheme, so file URIs and http(s)
            // URIs get different response types.
            var request = WebRequest.Create(url);
            request.Method = method;
            if (request is HttpWebRequest)
                (request as HttpWebRequest).UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/55.0.2883.87 Safari/537.36";

            try
            {                
                // For http, a non-success status throws WebException, which is swallowed here.
                // Callers therefore get null both for error statuses and for unreachable hosts.
                return request.GetResponse();                
            }
            catch
            {
                
            }

            return null;
        }

        /// <summary>
        /// Written by OnDownloadFileCompleted and read by both polling loops, each of which resets
        /// it to DownloadFileInProgress before its download.
        /// </summary>
        private Results AsyncDownloadResult = Results.OK;
        public static string ToPrettySizeString(long value)
        {
            if (value < 0) { return "-" + ToPrettySizeString(-value); }
            if (value == 0) { return "0.0 bytes"; }

            // mag is floor(log base 1024), and the divisor is 1024^mag. Example: 1536 gives mag 1
            // and 1536 / 1024 = 1.5, formatted "1.5 KB" (n1 follows the current culture). Zero is
            // handled separately because Log(0) is negative infinity.
            int mag = (int)Math.Log(value, 1024);
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            return string.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
        }
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        public static bool PrepareTempDir()
        {
            try
            {
                // Reading TempDir may already create the directory; this wraps that creation in a
                // catch so failure returns false.
                if (!Directory.Exists(TempDir))
                    Directory.CreateDirectory(TempDir);
            }
            catch
            {
                return false;
            }

            return true;
        }
        #endregion

        #endregion

        #region events

        public event UpdateNotificationEventHandler UpdateNotification;
        public event UpdateProgressChangedEventHandler UpdateProgressChanged;

        /// <summary>
        /// Notification comes before progress, so on Finished the window's success handler
        /// overwrites the final result message with its closing message.
        /// </summary>
        public void RaiseUpdateNotificationAndProgressEvent(string notification)
        {
            RaiseUpdateNotificationEvent(notification);
            RaiseUpdateProgressChanged();
        }

        public void RaiseUpdateNotificationEvent(string notification)
        {
            if (this.UpdateNotification != null)
                UpdateNotification(this, new UpdateMessageNotificationEventArgs(notification));
        }

        public void RaiseUpdateProgressChanged()
        {
            // The arguments capture the current step state, and handlers run synchronously on the
            // raising thread.
            if (UpdateProgressChanged != null)
                UpdateProgressChanged(this, new UpdateProgressChangedEventArgs(TotalSteps, CurrentStep, CurrentStepProgress));
        }

        private void OnDownloadFileCompleted(Object sender, AsyncCompletedEventArgs e)
        {
            // Cancellation and errors both map to DownloadFileCancelled, so the waiting code
            // treats them the same.
            AsyncDownloadResult = (e.Cancelled  || e.Error != null) ? Results.DownloadFileCancelled : Results.DownloadFileSuccess;
        }
        /// <summary>
        /// Initialized at declaration so that the constructor can attach DoWork and enable
        /// cancellation.
        /// </summary>
        private BackgroundWorker updateWorker = new BackgroundWorker();
        private void OnDownloadProgressChanged(Object sender, DownloadProgressChangedEventArgs e)
        {
            var notification = string.Format(Properties.Resources.str_DataReceived, ToPrettySizeString(e.BytesReceived), ToPrettySizeString(e.TotalBytesToReceive));
            // The percentage becomes the progress of whichever step is current, including the
            // version-file download during CheckForNewVersion.
            this.CurrentStepProgress = e.ProgressPercentage;

            RaiseUpdateNotificationAndProgressEvent(notification);
        }
        #endregion
    }
}
