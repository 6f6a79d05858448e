/*
 * Declares two enumerations with no logic: Results holds outcome codes for version checks,
 * downloads, installs and process shutdown, and UpdateSteps names the update stages in their
 * declared sequence.
 */
namespace RenbeTor.Updater {
    public enum Results {
        /// <summary>
        /// Undefined is value 0, so an unassigned or default Results reads as Undefined rather than
        /// OK.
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
