// ---------------------------------------------------------------
// Class : - WixInstallBA
// ---------------------------------------------------------------
// Summary :
//    The bootstrapper application: its start, the model, the view
//    model and the window, the extensions of the configuration, and
//    the engine events that drive the install state
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;
    using System.Windows.Threading;
    using global::WixInstallBA.CLI;
    using WixToolset.BootstrapperApplicationApi;

    public class WixInstallBA : BootstrapperApplication
    {
        #region Members

        internal const int ErrorInstallUserExit = 1602;
        private const string InitializingPageName = "InitializingPage";
        private bool _initializing;

        #endregion

        #region Properties

        public static SetupModel SetupModel { get; private set; }

        public static SetupViewModel SetupViewModel { get; private set; }

        public static SetupView SetupView { get; private set; }

        public static Dispatcher WixInstallBADispatcher { get; private set; }

        /// <summary>A window shows for Full, and for Passive where WPF runs (Windows).</summary>
        private bool HasDisplay => SetupModel.Display == Display.Full ||
            (SetupModel.Display == Display.Passive && Environment.OSVersion.Platform == PlatformID.Win32NT);

        /// <summary>No one answers the pages: detect goes on to plan and apply, and the run ends after apply.</summary>
        private bool IsUnattended => !this.HasDisplay || SetupModel.Display == Display.Passive;

        #endregion

        #region Methods (public)

        [STAThread]
        public static int Main(string[] args)
        {
            return Burn.Run(new WixInstallBA(), args);
        }

        // ---------------------------------------------------------------
        //  Method : - CheckIfLocalFullPathIsValid(…)
        // ---------------------------------------------------------------
        // Summary :
        //  errorText gets "" for a full local path, else the reason
        // ---------------------------------------------------------------
        public static bool CheckIfLocalFullPathIsValid(string path, ref string errorText)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                errorText = "Enter a folder.";
            }
            else if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                errorText = "The folder contains characters that are not allowed.";
            }
            else if (path.StartsWith(@"\\", StringComparison.Ordinal) || !Path.IsPathRooted(path) || (Path.DirectorySeparatorChar == '\\' && !Path.GetPathRoot(path).Contains(":")))
            {
                errorText = "Enter a full path on a local drive.";
            }
            else
            {
                errorText = string.Empty;
            }
            return errorText.Length == 0;
        }

        #endregion

        #region Methods (protected)

        protected override void Run()
        {
            SetupView = null;
            SessionMutex.Take(this.Engine.FormatString("[WixBundleName]"));
            SetupModel = new SetupModel(this);
            string culture = SetupModel.SafeStringVariable("BeBundleCulture");
            if (culture.Length > 0)
            {
                // the language chosen before a relaunch
                CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            }
            if (!SetupModel.IsWixVariableExists("WixExtractedTempFolder"))
            {
                // the application's own files (RedefineWixPackageCacheExe.exe) are beside it
                SetupModel.SetStringVariable("WixExtractedTempFolder", AppDomain.CurrentDomain.BaseDirectory);
            }
            SetupViewModel = new SetupViewModel(SetupModel);
            var configuration = new SetupConfiguration(AppDomain.CurrentDomain.BaseDirectory);
            foreach (string extensionType in configuration.ExtensionTypes)
            {
                ((IBeBootstrapperApplication)Activator.CreateInstance(Type.GetType(extensionType, true))).Register(this);
            }

            if (this.HasDisplay)
            {
                this.RunWithDisplay(configuration);
            }
            else
            {
                this.Engine.Detect();
            }
        }

        protected override void OnDetectBegin(DetectBeginEventArgs e)
        {
            SetupViewModel.InstallState = e.Installed ? InstallState.Present : InstallState.NotPresent;
            base.OnDetectBegin(e);
        }

        protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs e)
        {
            // an installed bundle starts from the features it has
            if (SetupViewModel.FeatureIdToFeatureViewModelMap.TryGetValue(e.FeatureId, out FeatureViewModel feature) && SetupViewModel.InstallState == InstallState.Present)
            {
                feature.IsChecked = e.State == FeatureState.Local;
                feature.InstallState = e.State == FeatureState.Local ? InstallState.Installed : InstallState.NotPresent;
            }
            base.OnDetectMsiFeature(e);
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs e)
        {
            if (SetupModel.IsInstallationCancelled)
            {
                // the user ended the run while detecting: the window is closed, the result is 1602
                return;
            }
            // the initializing page covers the first page while detecting (the cancel page may cover it)
            if (this._initializing)
            {
                this._initializing = false;
                SetupView.RemoveModalPage(InitializingPageName);
            }
            base.OnDetectComplete(e);
            if (e.Status < 0 || SetupViewModel.ForceFailureAtDetect)
            {
                if (SetupViewModel.InstallState != InstallState.Failure)
                {
                    SetupViewModel.SetInstallFailedWithMessage(ToResult(e.Status), string.Format("Detection failed with 0x{0:X8}.", e.Status));
                }
                SetupViewModel.ZipPathAllLogFiles = ZipLogFiles();
            }
            else if (SetupViewModel.InstallState == InstallState.Present && this.Command.Action != LaunchAction.Layout && !this.IsUnattended)
            {
                SetupViewModel.InstallState = InstallState.Applied;
            }

            if (SetupViewModel.InstallState != InstallState.Failure)
            {
                CliConfigFile.Import(SetupViewModel);
            }
            SetupModel.RaiseBundlePropertiesChanged();

            if (this.IsUnattended)
            {
                if (SetupViewModel.InstallState == InstallState.Failure)
                {
                    this.EndRun();
                }
                else
                {
                    SetupViewModel.ApplyCommand.Execute(null);
                }
            }
        }

        protected override void OnApplyBegin(ApplyBeginEventArgs e)
        {
            // a run cancelled before apply is not raised to the extensions
            if (SetupModel.IsInstallationCancelled)
            {
                e.Cancel = true;
                return;
            }
            // the proxy page shows over the progress page when the service needs proxy credentials
            if (!this.IsUnattended)
            {
                ResolveExternalPayload.Instance.CheckConnection();
            }
            base.OnApplyBegin(e);
            e.Cancel |= SetupModel.IsInstallationCancelled;
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs e)
        {
            // the feature selections reach the plan: an unchecked feature is not installed
            if (SetupViewModel.FeatureIdToFeatureViewModelMap.TryGetValue(e.FeatureId, out FeatureViewModel feature))
            {
                e.State = feature.IsChecked ? FeatureState.Local : FeatureState.Absent;
            }
            base.OnPlanMsiFeature(e);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs e)
        {
            base.OnPlanComplete(e);
            if (e.Status >= 0)
            {
                this.Engine.Apply(IntPtr.Zero);
            }
            else
            {
                this.OnApplyComplete(new ApplyCompleteEventArgs { Status = e.Status });
            }
        }

        protected override void OnProgress(ProgressEventArgs e)
        {
            SetupViewModel.Progress = e.OverallPercentage;
            base.OnProgress(e);
            e.Cancel |= SetupModel.IsInstallationCancelled;
        }

        protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs e)
        {
            SetupViewModel.StatusText = e.Message;
            base.OnExecuteMsiMessage(e);
        }

        // ---------------------------------------------------------------
        //  Method : - OnError(…)
        // ---------------------------------------------------------------
        // Summary :
        //  with the window, an error of a package during apply shows the
        //  warning page, which holds the engine until the user retries
        //  or ignores
        // ---------------------------------------------------------------
        protected override void OnError(WixToolset.BootstrapperApplicationApi.ErrorEventArgs e)
        {
            base.OnError(e);
            if (!this.IsUnattended && e.Result == Result.None)
            {
                var warning = new WarningViewModel(e.ErrorMessage);
                SetupViewModel.WarningViewModel = warning;
                WaitHandle.WaitAny(new[] { warning.Answered.WaitHandle, SetupModel.CancelledEvent });
                e.Result = warning.Result;
            }
        }

        // ---------------------------------------------------------------
        //  Method : - OnApplyComplete(…)
        // ---------------------------------------------------------------
        // Summary :
        //  sets Installed, Failure or Cancelled and the result before the
        //  extensions see the event, then zips the logs; without a window
        //  the run ends with the result
        // ---------------------------------------------------------------
        protected override void OnApplyComplete(ApplyCompleteEventArgs e)
        {
            SetupViewModel.IsApplying = false;
            SetupViewModel.RestartRequired = e.Restart == ApplyRestart.RestartRequired;
            // the features first: the finish page reads them when the install state changes
            bool installed = SetupViewModel.InstallState != InstallState.Failure && !SetupModel.IsInstallationCancelled && e.Status >= 0;
            foreach (FeatureViewModel feature in SetupViewModel.FlatenedFeatureList)
            {
                feature.InstallState = !feature.IsChecked ? InstallState.NotPresent : installed ? InstallState.Installed : InstallState.Failure;
            }
            if (SetupViewModel.InstallState != InstallState.Failure)
            {
                if (SetupModel.IsInstallationCancelled || ToResult(e.Status) == ErrorInstallUserExit)
                {
                    SetupModel.Result = ErrorInstallUserExit;
                    SetupViewModel.InstallState = InstallState.Cancelled;
                }
                else if (e.Status < 0)
                {
                    SetupViewModel.SetInstallFailedWithMessage(ToResult(e.Status), string.Format("The installation failed with 0x{0:X8}.", e.Status));
                }
                else
                {
                    SetupModel.Result = 0;
                    if (SetupModel.PlannedAction == LaunchAction.Layout)
                    {
                        SetupModel.LayoutSettings.Save();
                    }
                    SetupViewModel.InstallState = InstallState.Installed;
                }
            }

            base.OnApplyComplete(e);
            SetupViewModel.ZipPathAllLogFiles = ZipLogFiles();
            if (this.IsUnattended || SetupViewModel.InstallState == InstallState.Cancelled)
            {
                this.EndRun();
            }
        }

        protected override void OnShutdown(ShutdownEventArgs e)
        {
            // Restart Now on the finish page
            if (SetupViewModel.RestartRequired && SetupModel.SafeStringVariable("BeRestartAllowedAtCompletion") == "1")
            {
                e.Action = BOOTSTRAPPER_SHUTDOWN_ACTION.Restart;
            }
            base.OnShutdown(e);
            SessionMutex.GetSessionMutex().ReleaseMutex();
        }

        #endregion

        #region Methods (private)

        /// <summary>Ends the run with its result: the window closes, or the engine quits.</summary>
        private void EndRun()
        {
            if (SetupView != null)
            {
                SetupView.Close();
            }
            else
            {
                this.Engine.Quit(SetupModel.Result);
            }
        }

        private static int ToResult(int status)
        {
            return status >= 0 ? 0 : (status & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? status & 0xFFFF : status;
        }

        // ---------------------------------------------------------------
        //  Method : - ZipLogFiles()
        // ---------------------------------------------------------------
        // Summary :
        //  zips the run's log files (the bundle log and the logs beside
        //  it that start with its name) next to the bundle log
        // ---------------------------------------------------------------
        private static string ZipLogFiles()
        {
            string log = SetupModel.LogFilePath;
            if (!File.Exists(log))
            {
                return string.Empty;
            }
            string zipPath = Path.ChangeExtension(log, ".zip");
            File.Delete(zipPath);
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(log), Path.GetFileNameWithoutExtension(log) + "*.log"))
                {
                    // the engine holds the bundle log open for writing
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Stream entry = zip.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        source.CopyTo(entry);
                    }
                }
            }
            return zipPath;
        }

        private void RunWithDisplay(SetupConfiguration configuration)
        {
            WixInstallBADispatcher = Dispatcher.CurrentDispatcher;
            SetupView = new SetupView(SetupViewModel, configuration);
            string sequence = SetupModel.SafeStringVariable("BeUISequence");
            SetupView.Show(sequence.Length > 0 ? sequence : SequenceName(this.Command.Action));
            System.Windows.Controls.Grid initializingPage = SetupView.GetPageByName(InitializingPageName);
            this._initializing = initializingPage != null && !this.IsUnattended;
            // a passive run shows its progress from the start
            SetupView.ButtonClick_PageChange_Modal(null, null, this.IsUnattended ? SetupView.ProgressPage : initializingPage, false);
            this.Engine.Detect();
            Dispatcher.Run();
            this.Engine.Quit(SetupModel.Result);
        }

        private static string SequenceName(LaunchAction action)
        {
            switch (action)
            {
                case LaunchAction.Layout:
                case LaunchAction.Uninstall:
                case LaunchAction.Repair:
                case LaunchAction.Modify:
                    return action.ToString();
                default:
                    return "Install";
            }
        }

        #endregion
    }
}
