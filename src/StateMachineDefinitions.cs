namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Triggers and states for the Stateless update machine; the order of the members fixes their
    /// numeric values.
    /// </summary>
    public class StateMachineDefinitions
    {
        public enum Triggers
        {
            /// <summary>
            /// None is zero, so an unset Triggers value reads as None rather than as a real
            /// trigger.
            /// </summary>
            None,
            #region Initial State triggers

            Initialize,

            // The autoUpdate process started and the status of registration of product is checked.
            CheckForRegistration,

            // Registration done.
            // If already Registered this state does not change anything because RegistrationChanged won't be raised.
            // State should move to WaitPoll state.
            Registration,

            // There are no jobs are pending - the job queue is empty
            NoExistingQ,

            // There is a pending job found in the job queue file.
            ExistingQ,

            #endregion Initial State triggers

            #region Wait For Poll state
            /// <summary>
            /// Poll AutoUpdate when frequency elapsed.
            /// </summary>
            Poll,

            #endregion Wait For Poll state

            /// <summary>
            ///  No manifests are available from any of the catalog source.
            ///  Set the state back to the WaitForPoll
            /// </summary>
            NoManifest,
            
            /// <summary>
            /// The communication failed, retry attempted.
            /// </summary>
            CommError,
            
            /// <summary>
            /// When Auto Update is restart.
            /// </summary>
            Restart,

            #region Analyze Manifest state

            // Manifest is available from one of the catalog source. Analyze manifest and, if 
            // there are any installables, move on to the download operation.
            AnalyzeManifest,

            // No installables to apply.
            NoInstallables,

            #endregion Analyze Manifest state

            #region Downloading state

            /// <summary>
            /// Create the Download Queue and start downloading.
            /// </summary>
            RequestDownload,

            /// <summary>
            /// An error occurred at some download phase, save previous completed state.
            /// Move into the DownloadError state.
            /// </summary>
            DownloadError,

            /// <summary>
            /// Successfully downloaded the file and move into a waiting state to wait for the file to be verified.
            /// </summary>
            DownloadComplete,

            #endregion Downloading state

            /// <summary>
            /// Validation failed. Move back into the Download Error state.
            /// </summary>
            ValidationFailed,

            /// <summary>
            /// Validation done.
            /// Move back into the SetupBootstrapper state
            /// </summary>
            DownloadVerified,

            /// <summary>
            /// Move into the PrepareForInstall because
            /// AutoUpdatePlugin rebooted after a bootstrapper restart.
            /// </summary>
            InstallRequired,

            /// <summary>
            /// Install is about to occur.
            /// </summary>
            PrepareForInstall,

            /// <summary>
            /// If there was a prior Bootstrap.exe failue found in the registry, move into the 
            /// BootstrapperSetupFailed state. Otherwise, move onto the Shutdown state.
            /// </summary>
            InstallFailed,

            /// <summary>
            /// Failure occurred in an attempt to launch a new Bootstrap.exe. 
            /// This could be due to lack of permissions, missing bootstrap file, etc.
            /// It may also include failures to write to registry.
            /// </summary>
            BootstrapperSetupFailed,

            #region Shutdown state

            /// <summary>
            /// Used to switch updating on or off from the Shutdown region.
            /// </summary>
            DisableAutoUpdate,
            EnableAutoUpdate,

            /// <summary>
            /// Read the job queue.
            /// </summary>
            CheckPreviousJob,

            /// <summary>
            /// Marks the end of an install.
            /// </summary>
            InstallDone,

            Cancel

            #endregion Shutdown state
        }

        public enum AutoUpdateState
        {
            /// <summary>
            /// Start is zero and is the default value before the machine is set up.
            /// </summary>
            Start,
            Initialize,
            WaitForRegistration,
            CheckForExistingQ,
            WaitForPoll,
            GetManifests,
            CommFailure,
            AnalyzeManifests,
            Downloading,
            DownloadFailed,
            ValidateDownload,
            SetUpBootstrapper,
            Installing,
            Shutdown,
            Disabled
        }
    }
}
