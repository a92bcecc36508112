using System;
using System.Collections.Generic;
using System.Linq;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Adds Studio-specific steps to the engine events. These cover the single-session guard, the
    /// staged-update repair, file staging before the staged package, waiting for Studio to exit,
    /// app uninstall, status text and diagnostic log lines. The fields hold state for one run.
    /// </summary>
    public class StudioBAExtension : IBeBootstrapperApplication
    {
        /// <summary>
        /// Case-insensitive, so a bundle code reported twice in planning, in any case, is planned
        /// only once.
        /// </summary>
        private readonly HashSet<string> _plannedRelatedBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly StudioUpdate _studioUpdate = new StudioUpdate();
        private readonly List<string> _detectedRelatedBundles = new List<string>();
        private readonly List<string> _detectedRelatedBundlePackages = new List<string>();
        /// <summary>
        /// Counts down DetectPackageComplete calls from the PackageCount given at DetectBegin.
        /// Reaching zero marks the end of package detection.
        /// </summary>
        private int _remainingDetectPackages;
        /// <summary>
        /// Set in PlanMsiPackage and read in ExecutePackageBegin. Nothing in this class clears it
        /// afterwards.
        /// </summary>
        private bool _localStudioPlannedForInstall;
        /// <summary>
        /// Set in PlanPackageBegin. It lets staging run even when the install or repair conditions
        /// in StageStudioFilesBeforeLocalPackageExecute do not hold.
        /// </summary>
        private bool _reconcileStaleFilesPlanned;
        /// <summary>
        /// Only these package ids wait for Studio to exit before they execute.
        /// </summary>
        private static readonly string[] ChainedStudioPackageIds = new[] { "iTwinStudio", "iTwinStudioMachineWide" };

        /// <summary>The Studio package id when this run is the zero-prompt staged-update apply ("" otherwise).</summary>
        internal static string StagedPackageId =>
            WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable("StagedPackageId") ?? string.Empty;

        public void Register(IDefaultBootstrapperApplication baApplication)
        {
            baApplication.DetectBegin += BaApplication_DetectBegin;
            baApplication.DetectRelatedBundle += BaApplication_DetectRelatedBundle;
            baApplication.DetectRelatedBundlePackage += BaApplication_DetectRelatedBundlePackage;
            baApplication.DetectPackageComplete += BaApplication_DetectPackageComplete;
            baApplication.DetectComplete += BaApplication_DetectComplete;
            baApplication.PlanRelatedBundleType += BaApplication_PlanRelatedBundleType;
            baApplication.PlanPackageBegin += BaApplication_PlanPackageBegin;
            baApplication.PlanMsiPackage += BaApplication_PlanMsiPackage;
            baApplication.ApplyBegin += BaApplication_ApplyBegin;
            baApplication.ApplyComplete += BaApplication_ApplyComplete;
            baApplication.CacheComplete += BaApplication_CacheComplete;
            baApplication.ExecutePackageBegin += BaApplication_ExecutePackageBegin;
            baApplication.ExecutePackageComplete += BaApplication_ExecutePackageComplete;
            baApplication.ExecuteProgress += BaApplication_ExecuteProgress;
            baApplication.ExecuteProcessCancel += BaApplication_ExecuteProcessCancel;
            baApplication.Error += BaApplication_Error;
            baApplication.Shutdown += BaApplication_Shutdown;
        }

        private void BaApplication_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            // Exactly one Studio installer session at a time. A top-level run that does not own
            // the session mutex cancels detection so it exits without touching shared state.
            if (!IsRelatedChildRun() && !SessionMutex.GetSessionMutex().IsMutexOwned)
            {
                InstallerDiagnostics.Log("Another Studio installer instance is already running; cancelling detect so this instance exits without touching shared state.");
                if (WixInstallBA.WixInstallBA.SetupViewModel != null)
                {
                    // The failure flag and message are set only when a view model exists.
                    // Detection is cancelled either way.
                    WixInstallBA.WixInstallBA.SetupViewModel.ForceFailureAtDetect = true;
                    WixInstallBA.WixInstallBA.SetupViewModel.SetInstallFailedWithMessage(
                        -1,
                        WixInstallBA.Properties.Resources.Error_AnotherSessionIsRunning);
                }
                e.Cancel = true;
                return;
            }

            // Set after the session check, so a refused run never starts the countdown.
            _remainingDetectPackages = e.PackageCount;
            // Layout properties are loaded here so EvaluateRelatedBundle can use them during the
            // related-bundle detection that follows.
            StudioDowngradeSupport.LoadPropertiesFromLayout();

            InstallerDiagnostics.Log(
                $"DetectBegin. PlannedAction={WixInstallBA.WixInstallBA.SetupModel.PlannedAction}, " +
                $"BundleVersion={WixInstallBA.WixInstallBA.SetupModel.Version}, " +
                $"Command.Action={WixInstallBA.WixInstallBA.SetupModel.Command?.Action}, " +
                $"Command.Display={WixInstallBA.WixInstallBA.SetupModel.Command?.Display}, " +
                $"Command.Relation={WixInstallBA.WixInstallBA.SetupModel.Command?.Relation}");
            InstallerDiagnostics.LogUpgradeValidationContext();
        }

        private void BaApplication_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            string detail = $"ProductCode={e.ProductCode}, RelationType={e.RelationType}, PerMachine={e.PerMachine}, Version={e.Version}";
            _detectedRelatedBundles.Add(detail);
            InstallerDiagnostics.Log($"DetectRelatedBundle. {detail}");
            StudioDowngradeSupport.EvaluateRelatedBundle(e);
        }

        private void BaApplication_DetectRelatedBundlePackage(object sender, DetectRelatedBundlePackageEventArgs e)
        {
            string detail = $"PackageId={e.PackageId}, ProductCode={e.ProductCode}, RelationType={e.RelationType}, PerMachine={e.PerMachine}, Version={e.Version}";
            _detectedRelatedBundlePackages.Add(detail);
            InstallerDiagnostics.Log($"DetectRelatedBundlePackage. {detail}");
        }

        private void BaApplication_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            // A failing package status zeroes the countdown. The staged repair decision is then
            // never made in this run.
            if (e.Status < 0)
            {
                _remainingDetectPackages = 0;
                return;
            }

            // The > 0 guard keeps the counter from going negative when extra completions arrive,
            // and makes the check below fire at most once.
            if (_remainingDetectPackages > 0 && --_remainingDetectPackages == 0)
            {
                // Once every package has been detected, a Studio-driven staged install over an
                // already-present Studio is planned as a repair so the staged files get reconciled.
                if (!string.IsNullOrEmpty(StagedPackageId) &&
                    StudioUpdateGate.IsStudioDrivenStagedUpdate() &&
                    WixInstallBA.WixInstallBA.SetupModel.Command?.Action == LaunchAction.Install &&
                    WixInstallBA.WixInstallBA.SetupViewModel.InstallState == InstallState.Present)
                {
                    WixInstallBA.WixInstallBA.SetupModel.PlannedAction = LaunchAction.Repair;
                    InstallerDiagnostics.Log("Planning repair for an already-registered Studio-driven update after package detection so staged files can be reconciled.");
                }
            }
        }

        private void BaApplication_PlanRelatedBundleType(object sender, PlanRelatedBundleTypeEventArgs e)
        {
            InstallerDiagnostics.Log($"PlanRelatedBundleType. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}, CurrentType={e.Type}");

            // Empty codes are not tracked and always reach the downgrade override. A repeated code
            // is planned as None, so only first sightings reach the override.
            if (!string.IsNullOrEmpty(e.BundleCode) && !_plannedRelatedBundles.Add(e.BundleCode))
            {
                e.Type = RelatedBundlePlanType.None;
                InstallerDiagnostics.Log($"Suppressing duplicate related bundle plan. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}");
                return;
            }

            StudioDowngradeSupport.ApplyForcedDowngradeOverride(e);
        }

        /// <summary>For a Studio-driven staged update whose staged package is already present,
        /// force the package to execute again so the staged files are reconciled.</summary>
        private void BaApplication_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // Nothing happens unless StagedPackageId is set and matches this package
            // case-insensitively.
            if (!IsStagedPackage(e.PackageId))
            {
                return;
            }

            if (e.CurrentState == PackageState.Present && StudioUpdateGate.IsStudioDrivenStagedUpdate())
            {
                e.State = RequestState.ForcePresent;
                _reconcileStaleFilesPlanned = true;
                WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(
                    LogLevel.Standard,
                    $"StudioBAExtension reconciling staged-update split: forcing {e.PackageId} to re-execute (CurrentState={e.CurrentState}, RecommendedState={e.RecommendedState}).");
            }
        }

        /// <summary>Sets the staged package's file versioning and records whether its planned
        /// action installs or repairs it, which decides whether Studio files get staged.</summary>
        private void BaApplication_PlanMsiPackage(object sender, PlanMsiPackageEventArgs e)
        {
            if (!IsStagedPackage(e.PackageId))
            {
                return;
            }

            e.FileVersioning = BOOTSTRAPPER_MSI_FILE_VERSIONING.Equal;
            // Any other action, such as None or Uninstall, clears the flag. The last MSI plan for
            // the staged package decides.
            _localStudioPlannedForInstall = e.Action == ActionState.Install || e.Action == ActionState.Repair;
            WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(
                LogLevel.Standard,
                $"StudioBAExtension planned action for {e.PackageId}: {e.Action}; stageStudioFiles={_localStudioPlannedForInstall}");
        }

        private void BaApplication_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"DetectComplete. EligibleForCleanup={e.EligibleForCleanup}, RelatedBundles={_detectedRelatedBundles.Count}, RelatedBundlePackages={_detectedRelatedBundlePackages.Count}");
            InstallerDiagnostics.Log(_detectedRelatedBundles.Count == 0 ? "DetectComplete related bundles: <none>" : "DetectComplete related bundles: " + string.Join(" || ", _detectedRelatedBundles));
            InstallerDiagnostics.Log(_detectedRelatedBundlePackages.Count == 0 ? "DetectComplete related bundle packages: <none>" : "DetectComplete related bundle packages: " + string.Join(" || ", _detectedRelatedBundlePackages));
            // The layout is persisted before the silent app uninstall decision below.
            StudioDowngradeSupport.PersistLayoutIfNeeded();

            // Only a run whose detection succeeded uninstalls the apps (a run refused at DetectBegin fails here).
            if (e.Status >= 0 && WixInstallBA.WixInstallBA.SetupModel.PlannedAction == LaunchAction.Uninstall)
            {
                StudioUninstallSupport.UninstallAppsIfSilent();
            }
        }

        private void BaApplication_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            InstallerDiagnostics.Log($"ApplyBegin. PhaseCount={e.PhaseCount}, PlannedAction={WixInstallBA.WixInstallBA.SetupModel.PlannedAction}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");
            if (WixInstallBA.WixInstallBA.SetupModel.PlannedAction == LaunchAction.Uninstall)
            {
                // App removal and install folder removal both happen here, before any package
                // executes.
                StudioUninstallSupport.UninstallAppsBeforeBundle();
                try
                {
                    StudioUninstallSupport.RemoveInstallDirectoryForUninstall();
                }
                catch (OperationCanceledException)
                {
                    // User clicked Cancel while waiting for iTwin Studio to close: cancel
                    // ApplyBegin so the chain exits and the user can retry once Studio is closed.
                    WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
                    e.Cancel = true;
                    InstallerDiagnostics.Log("User cancelled uninstall while waiting for Studio to exit.");
                }
                return;
            }
        }

        private void BaApplication_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"ApplyComplete. Restart={e.Restart}, InstallState={WixInstallBA.WixInstallBA.SetupViewModel.InstallState}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            // Success requires a non-failing status, no user cancellation and an install
            // state that is none of the terminal non-success states.
            bool success = e.Status >= 0 &&
                           !WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled &&
                           WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Applied &&
                           WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Failed &&
                           WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Cancelled;
            if (success)
            {
                InstallerUiSurface.SetStudioUpdateCompletionText();
            }

            // CompleteAfterApply receives the success flag in every case. Relaunching Studio
            // depends only on what it returns.
            if (_studioUpdate.CompleteAfterApply(success))
            {
                StudioPostInstallLauncher.RelaunchStudioIfRequested();
            }
        }

        private void BaApplication_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecutePackageBegin. PackageId={e.PackageId}, Action={e.Action}, ShouldExecute={e.ShouldExecute}, UiLevel={e.UiLevel}, DisableExternalUiHandler={e.DisableExternalUiHandler}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            // Only packages that will execute are cancelled. Skipped packages pass through.
            if (e.ShouldExecute && WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled)
            {
                e.Cancel = true;
                InstallerDiagnostics.Log("ExecutePackageBegin requested cancel for package " + e.PackageId + ".");
            }

            // Each step checks e.Cancel, so a cancel from an earlier step stops the later ones.
            // The order is the cancel check, the Studio exit wait, staging, then the status text.
            if (!e.Cancel)
            {
                WaitForStudioExitBeforeChainedStudioPackage(e);
            }

            if (!e.Cancel)
            {
                StageStudioFilesBeforeLocalPackageExecute(e);

                // Only runs after the staging step (which may cancel) succeeded; shows the
                // package that is currently executing.
                if (!e.Cancel && e.ShouldExecute)
                {
                    InstallerUiSurface.SetStudioUpdatePackageText(e.PackageId);
                }
            }
        }

        /// <summary>Only the chained Studio package slots participate in the Studio-exit wait.</summary>
        private static bool IsChainedStudioPackage(string packageId) =>
            ChainedStudioPackageIds.Contains(packageId ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        private static void WaitForStudioExitBeforeChainedStudioPackage(ExecutePackageBeginEventArgs e)
        {
            // Outside a staged-update run, wait for iTwin Studio to exit before a chained Studio
            // package executes (not for uninstalls, skipped packages or runs without a UI).
            if (!string.IsNullOrEmpty(StagedPackageId) ||
                !e.ShouldExecute ||
                e.Action == ActionState.Uninstall ||
                !IsChainedStudioPackage(e.PackageId) ||
                WixInstallBA.WixInstallBA.SetupView == null)
            {
                return;
            }

            // With no registered install location there is nothing to wait for, and the package
            // proceeds.
            string studioInstallDir = StudioInstallRegistry.TryGetStudioInstallLocation();
            if (string.IsNullOrWhiteSpace(studioInstallDir))
            {
                return;
            }

            try
            {
                StudioUpdateGate.WaitForStudioExit(studioInstallDir);
            }
            catch (OperationCanceledException)
            {
                // Setting IsInstallationCancelled makes the later ExecutePackageBegin,
                // ExecuteProgress and ExecuteProcessCancel calls ask for cancellation too.
                WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
                e.Cancel = true;
                InstallerDiagnostics.Log("User cancelled while waiting for Studio to exit before package " + e.PackageId + ".");
            }
            catch (Exception ex)
            {
                // Any other wait failure is only logged, and the package still executes.
                InstallerDiagnostics.Log("Waiting for Studio to exit before package " + e.PackageId + " failed: " + ex.Message);
            }
        }

        /// <summary>Stage the payload's own Studio files into the install folder before the
        /// staged package executes, when it is planned to install or repair during an install
        /// or update, or when a reconcile of stale files was planned. Skipped when the files
        /// were already swapped this run.</summary>
        private void StageStudioFilesBeforeLocalPackageExecute(ExecutePackageBeginEventArgs e)
        {
            if (!IsStagedPackage(e.PackageId) || !e.ShouldExecute)
            {
                return;
            }

            // Staging runs when the action is Install or Repair, the planned action is an install
            // or update, and the MSI was planned to install or repair. A planned reconcile alone
            // is also enough.
            if (!((e.Action == ActionState.Install || e.Action == ActionState.Repair) &&
                  StudioUpdateGate.IsInstallOrUpdate(WixInstallBA.WixInstallBA.SetupModel.PlannedAction) &&
                  _localStudioPlannedForInstall) &&
                !_reconcileStaleFilesPlanned)
            {
                return;
            }

            // A machine-wide provisioning run must not stage files when the user previously
            // uninstalled Studio.
            if (WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("RANBYMACHINEWIDEINSTALLER") == "1" &&
                StudioInstallRegistry.IsMachineWideReinstallPrevented())
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                    LogLevel.Standard,
                    $"StudioBAExtension skipping file staging: machine-wide provisioning run and the user previously uninstalled Studio (PreventInstall).");
                return;
            }

            try
            {
                // A second ExecutePackageBegin for the staged package in the same run does not
                // extract again.
                if (_studioUpdate.AlreadyApplied)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                        "StudioBAExtension Studio files already swapped this run; skipping duplicate staging.");
                }
                else
                {
                    // When a live install exists, extract beside it and swap; otherwise extract
                    // straight into the live folder.
                    bool staged = StudioInstallPaths.LiveExists();
                    StudioExtractor.Extract(staged
                        ? StudioInstallPaths.StagedDir
                        : StudioInstallPaths.LiveDir);
                    // Files are marked placed on both paths. Only the staged path then runs the
                    // swap.
                    _studioUpdate.MarkFilesPlaced();
                    if (staged)
                    {
                        _studioUpdate.Run();
                    }
                }
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                    LogLevel.Error,
                    $"StudioBAExtension failed to stage/swap Studio files; cancelling the apply: {ex.Message}");

                // A cancellation is not reported as a failure.
                if (!(ex is OperationCanceledException))
                {
                    InstallerUiSurface.SurfaceStudioUpdateFailure("staging/swapping the Studio files failed: " + ex.Message);
                    WixInstallBA.WixInstallBA.SetupViewModel.SetInstallFailed(
                        1603,
                        string.Format(Properties.Resources.Error_StudioUpdateStagingFailed, ex.Message));
                }
                // Every exception, a cancellation included, cancels this package.
                e.Cancel = true;
            }
        }

        private void BaApplication_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecutePackageComplete. PackageId={e.PackageId}, Action={e.Action}, Status={e.Status}, Restart={e.Restart}, HResult={e.HResult}");

            // A failed package that is not marked Vital="no" is surfaced as a failure. A failed
            // non-vital package gets no status text.
            if (e.Status < 0 && IsVitalPackage(e.PackageId))
            {
                InstallerUiSurface.SurfaceStudioUpdateFailure($"package {e.PackageId} failed with 0x{e.HResult:X8}");
                return;
            }

            if (e.Status >= 0)
            {
                InstallerUiSurface.SetStudioUpdatePackageText(e.PackageId, studioUpdateSucceeded: true);
            }
        }

        private void BaApplication_CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"CacheComplete. Status={e.Status}");
            if (e.Status < 0)
            {
                InstallerUiSurface.SurfaceStudioUpdateFailure($"caching packages failed with 0x{e.Status:X8}");
            }
        }

        private static bool IsVitalPackage(string packageId)
        {
            if (string.IsNullOrEmpty(packageId))
            {
                return false;
            }

            try
            {
                var package = WixInstallBA.WixInstallBA.SetupModel?.BootstrapperApplicationData?.WixPackageProperties?
                    .FirstOrDefault(p => string.Equals(p.Package, packageId, StringComparison.OrdinalIgnoreCase));
                // A package missing from the data counts as vital. Only an explicit "no", in any
                // case, makes a package non-vital.
                return package == null || !string.Equals(package.Vital, "no", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Could not determine whether package " + packageId + " is vital; assuming it is. " + ex.Message);
                return true;
            }
        }

        private void BaApplication_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecuteProgress. PackageId={e.PackageId}, PackageProgress={e.ProgressPercentage}, OverallProgress={e.OverallPercentage}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}, CancelBefore={e.Cancel}");

            // After a user cancel, every progress callback asks to cancel. A cancel that is
            // already set is left alone and not logged again.
            if (WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled && !e.Cancel)
            {
                e.Cancel = true;
                InstallerDiagnostics.Log("ExecuteProgress requested cancel for package " + e.PackageId + ".");
            }
        }

        private void BaApplication_ExecuteProcessCancel(object sender, ExecuteProcessCancelEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecuteProcessCancel. PackageId={e.PackageId}, ProcessId={e.ProcessId}, Recommendation={e.Recommendation}, ActionBefore={e.Action}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            if (WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled &&
                e.Action != BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION.Wait)
            {
                // After a user cancel, Wait replaces the engine's recommendation, so the engine
                // waits for the package process rather than abandoning it.
                e.Action = BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION.Wait;
                InstallerDiagnostics.Log("ExecuteProcessCancel forced Action=Wait for package " + e.PackageId + ".");
            }
        }

        private void BaApplication_Error(object sender, ErrorEventArgs e)
        {
            string data = e.Data.Count == 0 ? "<none>" : string.Join(" | ", e.Data);
            InstallerDiagnostics.Log($"Error. ErrorType={e.ErrorType}, ErrorCode={e.ErrorCode}, UIHint=0x{e.UIHint:X}, Recommendation={e.Recommendation}, Data={data}");
        }

        private void BaApplication_Shutdown(object sender, ShutdownEventArgs e)
        {
            // Cleanup and removal of the signal dir run before the state check, so they happen on
            // every shutdown, including failed and cancelled runs.
            _studioUpdate.Cleanup();
            DeleteSignalDir();
            InstallState state = WixInstallBA.WixInstallBA.SetupViewModel.InstallState;
            LaunchAction plannedAction = WixInstallBA.WixInstallBA.SetupModel.PlannedAction;
            InstallerDiagnostics.Log($"Shutdown. Action={e.Action}, PlannedAction={plannedAction}, InstallState={state}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            if (state == InstallState.Applied || state == InstallState.Failed || state == InstallState.Cancelled)
            {
                InstallerDiagnostics.Log($"Skipping post-install launch due to install state being {state}");
                return;
            }
        }

        private static void DeleteSignalDir()
        {
            try
            {
                string sigDir = WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable("StudioUpdateSignalDir");
                if (string.IsNullOrEmpty(sigDir) || !System.IO.Directory.Exists(sigDir)) return;
                string fullSigDir = System.IO.Path.GetFullPath(sigDir);
                string tempRoot = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                // A signal dir outside the temp folder is logged and left in place. The recursive
                // delete only targets paths under temp, for example Temp\sig.
                if (!fullSigDir.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                {
                    WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension not deleting signal dir outside temp: " + fullSigDir);
                    return;
                }
                System.IO.Directory.Delete(fullSigDir, recursive: true);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension failed to delete update signal directory: " + ex.Message);
            }
        }

        private static bool IsStagedPackage(string packageId)
        {
            // An empty StagedPackageId matches no package, so outside a staged-update run nothing
            // is treated as staged.
            return !string.IsNullOrEmpty(StagedPackageId) &&
                   string.Equals(packageId, StagedPackageId, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRelatedChildRun()
        {
            IBootstrapperCommand command = WixInstallBA.WixInstallBA.SetupModel?.Command;
            // An embedded display or any relation marks a run started by another bundle. Such runs
            // skip the session mutex check in DetectBegin.
            return command != null && (command.Display == Display.Embedded || command.Relation != RelationType.None);
        }
    }
}
