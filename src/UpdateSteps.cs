namespace RenbeTor.Updater {
    /// <summary>
    /// Notifes a change in update flow
    /// </summary>
    /// <param name="args">callback argument</param>
    public delegate void UpdateNotificationEventHandler(object sender, UpdateMessageNotificationEventArgs args);

    /// <summary>
    /// Notifies in posotive percentual changes of the update state.
    /// </summary>
    /// <param name="args">call back argument</param>
    public delegate void UpdateProgressChangedEventHandler(object sender, UpdateProgressChangedEventArgs args);

    public enum Results {
        /// <summary>
        /// Undefined comes first so a default or unassigned Results value is Undefined, not OK.
        /// </summary>
        Undefined,
        OK,
        Error,
        CouldNotCreateTempDir,
        RemoteVersionInfoNotSet,
        UpdateCancelled,
        UpdateSuccessful,
        UpdateFailed,
        LocalVersionInfoNotSet,
        RemoteVersionIsNewer,
        RemoteVersionIsOlder,
        RemoteVersionIsEqual,
        DownloadUpdateFileSuccess,
        DownloadUpdateFileFail,
        CannotGetUpdateFile,
        CannotGetVersionInfo,
        UpdateFileAlreadyDownloaded,
        DownloadFileSuccess,
        DownloadFileFailed,
        DownloadFileCancelled,
        DownloadFileInProgress,
        CouldNotKillSF
    }

    /// <summary>
    /// Values are implicit from 0 in declaration order, so adding or moving a member renumbers
    /// every later one; the order follows the update flow from Start to Finished.
    /// </summary>
    public enum UpdateSteps {
        Start,
        Initializing,
        CheckForNewVersion,
        DownloadUpdate,
        KillRenbeTorwork,
        InstallUpdate,
        Finished
    }
}
