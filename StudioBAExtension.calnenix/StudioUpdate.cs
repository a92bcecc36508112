using System;
using System.IO;
using System.Threading;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Staged-update folder swap: the live install folder is moved aside to
    /// the .old directory and the staged payload is moved onto the live path.
    /// A staged.ready signal tells the running Studio that the payload is in
    /// place, a failed apply rolls the swap back from .old, and cleanup
    /// afterwards is best-effort.
    /// </summary>
    internal sealed class StudioUpdate
    {
        private const string StagedReadySignalFile = "staged.ready";
        /// <summary>
        /// Phase goes NotStarted, then FilesPlaced (placed without a swap) or SwapStarted, then
        /// Swapped; it goes back to NotStarted only after a rollback.
        /// </summary>
        private SwapPhase _phase;
        // Install-root sibling swap state (computed in Run).
        private string _liveDir;
        private string _stagedDir;
        private string _oldDir;
        // True once the engine apply committed. Together with phase Swapped it
        // decides whether the .old backup may be cleaned up.
        private bool _applyCommitted;
        internal bool AlreadyApplied => _phase == SwapPhase.Swapped;
        /// <summary>
        /// Records that this run placed files without a swap, unless a swap
        /// has already started.
        /// </summary>
        internal void MarkFilesPlaced()
        {
            // Never downgrades a started or finished swap to FilesPlaced.
            if (_phase == SwapPhase.NotStarted)
                _phase = SwapPhase.FilesPlaced;
        }
        /// <summary>
        /// Signals the running Studio that the staged payload is ready, waits
        /// for it to exit when this is a staged update, then swaps the folders.
        /// </summary>
        internal void Run()
        {
            // Set before anything can fail, so a failure in the signal, the wait or Swap leaves
            // SwapStarted, which CompleteAfterApply refuses to commit.
            _phase = SwapPhase.SwapStarted;
            // Swap, rollback and Cleanup use these captured paths.
            _liveDir = StudioInstallPaths.LiveDir;
            _stagedDir = StudioInstallPaths.StagedDir;
            _oldDir = StudioInstallPaths.OldDir;
            // Signal the running Studio that the staged payload is in place.
            WriteStagedReadySignal();
            StudioUpdateGate.WaitForStudioExitIfNeeded();
            Swap(); // phase is set to Swapped only on success.
        }
        /// <summary>
        /// Commits or rolls back the swap after the engine apply. Returns
        /// whether a usable install is left in the live directory.
        /// </summary>
        internal bool CompleteAfterApply(bool applySucceeded)
        {
            // Returns false when there is nothing to complete. It also returns false when called
            // again after a commit, not the earlier result.
            if (_phase == SwapPhase.NotStarted || _applyCommitted)
                return false;
            // A swap that started but never finished cannot be committed.
            bool canCommit = _phase != SwapPhase.SwapStarted;
            if (!applySucceeded || !canCommit)
            {
                if (_phase == SwapPhase.Swapped)
                {
                    // Files committed, engine apply failed -> go back to the
                    // previous version so no run ends mixed.
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension apply failed after the Studio file swap; rolling back to the previous version.");
                    RollbackAfterFailedApply();
                    // Reset so a repeated call does nothing and Cleanup never deletes .old after a
                    // rollback.
                    _phase = SwapPhase.NotStarted;
                    // True whenever some folder is at the live path after the rollback, whether
                    // the restored old install or the new files that could not be moved aside.
                    return StudioInstallPaths.DirectoryExists(StudioInstallPaths.LiveDir);
                }
                if (_phase == SwapPhase.FilesPlaced)
                {
                    // Fresh install (no swap ran) whose apply failed: remove the
                    // files this run placed so no orphaned install dir is left
                    // behind.
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension fresh install's apply failed; removing the files this run placed so no orphaned install is left behind.");
                    RemoveFreshlyPlacedLiveDir();
                    return false;
                }
                // Unfinished or failed staging: nothing to roll back here.
                WixBA.SetupModel.Engine.Log(LogLevel.Standard,
                    "StudioBAExtension no completed swap (failed apply or unfinished staging); leaving placed files for a retry or the next run to reconcile.");
                // Covers SwapStarted (swap not finished, whether or not the apply succeeded) and a
                // failed apply with no files placed.
                return StudioInstallPaths.DirectoryExists(StudioInstallPaths.LiveDir);
            }
            // Recorded before the check below, so a failed restore still counts as committed.
            _applyCommitted = true;
            // A successful apply may still have removed the just-placed live
            // files; verify and restore from the bundle payload.
            return EnsureStudioFilesIntact();
        }
        /// <summary>
        /// Best-effort removal of the live directory a failed fresh install placed.
        /// </summary>
        private void RemoveFreshlyPlacedLiveDir()
        {
            try
            {
                StudioInstallPaths.DeleteDirectoryIfExists(StudioInstallPaths.LiveDir);
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not remove the freshly placed install dir after the failed apply: " + ex.Message);
            }
        }
        /// <summary>
        /// After a successful apply, re-extracts the payload into the install
        /// directory when the Studio exe is missing there. Returns false when
        /// that restore failed.
        /// </summary>
        private bool EnsureStudioFilesIntact()
        {
            try
            {
                string exeName = WixBA.SetupModel.SafeStringVariable("EXENAME");
                if (string.IsNullOrWhiteSpace(exeName))
                    return true; // no exe name configured; nothing to check.
                string installDir = StudioInstallPaths.LiveDir;
                if (StudioInstallPaths.FileExists(Path.Combine(installDir, exeName + ".exe")))
                    return true; // files survived; nothing to do.
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension Studio exe missing after a successful apply (upgrade from a file-owning MSI removed the placed files); re-extracting the payload to " + installDir + ".");
                // Extracts straight into the live folder, not through .staged.
                StudioExtractor.Extract(installDir);
                return true;
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension failed to verify/restore Studio files after apply: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Swaps the staged payload into place: the live install folder is
        /// moved to the .old sibling and the staged payload is moved onto its
        /// path. If the second move fails, the old folder is moved back.
        /// </summary>
        private void Swap()
        {
            // GetDirectoryName gives null for a root, so a live folder at a drive root cannot be
            // swapped.
            string installRoot = Path.GetDirectoryName(_liveDir);
            if (string.IsNullOrWhiteSpace(installRoot))
                throw new InvalidOperationException("Could not resolve parent directory for install path '" + _liveDir + "'.");
            // Creates the install root so the moves below have a parent folder.
            Directory.CreateDirectory(StudioInstallPaths.ToLongPath(installRoot));
            // Directory.Move fails when the destination exists, so a .old left from an earlier run
            // must go before the live folder is moved onto that path.
            RunWithRetryAndLockPrompt("clearing stale old files directory",
                () => StudioInstallPaths.DeleteDirectoryIfExists(_oldDir),
                "Directory=" + _oldDir, _oldDir);
            // Marks whether the live folder was moved aside; only then can a failed second move be
            // undone.
            bool rolloverInstall = false;
            if (StudioInstallPaths.DirectoryExists(_liveDir))
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension moving existing Studio install to old files directory. Install=" + _liveDir + ", Old=" + _oldDir);
                MoveDirectoryWithRetryAndLockPrompt("moving existing Studio install to old files directory", _liveDir, _oldDir);
                rolloverInstall = true;
            }
            try
            {
                // A rename is a single directory operation: the folder either
                // becomes the staged payload or stays the old one.
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension moving staged Studio files into install directory. Staged=" + _stagedDir + ", Install=" + _liveDir);
                // After this move the .staged path no longer exists, which a later
                // RollbackAfterFailedApply relies on as a free destination.
                MoveDirectoryWithRetryAndLockPrompt("moving staged Studio files into install directory", _stagedDir, _liveDir);
            }
            catch (Exception swapEx)
            {
                // Rolls back only when the live path is empty and .old is present, so a folder
                // that reached the live path is never moved over.
                if (rolloverInstall
                    && !StudioInstallPaths.DirectoryExists(_liveDir)
                    && StudioInstallPaths.DirectoryExists(_oldDir))
                {
                    // Undo the rename-aside so the install dir does not end
                    // up with no folder at all after a failed swap.
                    try
                    {
                        WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension swap failed (" + swapEx.Message + "); rolling back old files to restore the install. Old=" + _oldDir + ", Install=" + _liveDir);
                        // Plain retries without the prompt: this runs while already handling a
                        // failure.
                        MoveDirectoryWithRetry("rolling back old files to restore the install", _oldDir, _liveDir);
                    }
                    catch (Exception rollbackEx)
                    {
                        WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension rollback failed; the install directory may be missing and .old left orphaned (next install re-extracts from scratch). Old=" + _oldDir + ", Install=" + _liveDir + ", Error=" + rollbackEx.Message);
                    }
                }
                // Rethrows with phase still SwapStarted, so the swap is never committed.
                throw;
            }
            _phase = SwapPhase.Swapped;
        }
        /// <summary>
        /// Rollback after a committed swap whose engine apply then failed:
        /// undo the swap from .old like Swap's own failure handler.
        /// Best-effort.
        /// </summary>
        private void RollbackAfterFailedApply()
        {
            // No .old means the swap never displaced an existing install, so
            // there is nothing to restore; leave the new files.
            if (!StudioInstallPaths.DirectoryExists(_oldDir))
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension cannot roll back: no previous files at " + _oldDir + "; keeping the new files in place.");
                return;
            }
            // Move the placed new files out of the live slot to the staging
            // sibling; if Studio is running again this raises and the new
            // files stay.
            try
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension moving failed live directory back to the staging sibling. Install=" + _liveDir + ", Staged=" + _stagedDir);
                // If this move fails, the new files stay at the live path and .old is kept.
                MoveDirectoryWithRetry("moving failed live directory back to the staging sibling", _liveDir, _stagedDir);
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension rollback skipped: could not move the failed live directory aside (likely in use by a relaunched Studio); keeping the new files in place and " + _oldDir + " for recovery. Directory=" + _liveDir + ", Error=" + ex.Message);
                return;
            }
            try
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension restoring previous Studio files. Install=" + _liveDir + ", Old=" + _oldDir);
                // If this move fails, the live path stays empty. .old is kept because the phase is
                // reset, but Cleanup still deletes .staged with the new files.
                MoveDirectoryWithRetry("restoring previous Studio files", _oldDir, _liveDir);
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension rollback could not restore the previous files; the live dir may be missing and the next install run re-extracts from scratch. Old=" + _oldDir + ", Error=" + ex.Message);
            }
        }
        /// <summary>
        /// Deletes the staging sibling and - only once both the folder swap
        /// and the engine apply committed - the .old backup folder. Otherwise
        /// .old is kept for recovery. Idempotent and best-effort.
        /// </summary>
        internal void Cleanup()
        {
            // _stagedDir is set only by Run, so Cleanup before Run does nothing.
            if (_stagedDir == null)
                return; // Run never started; nothing we staged.
            try
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension removing Studio staged files directory: " + _stagedDir);
                // .staged is always removed, whatever the phase.
                StudioInstallPaths.DeleteDirectoryIfExists(_stagedDir);
                // The .old backup goes only after the engine apply committed
                // as well as the swap; until then it is the recovery point.
                if (_phase == SwapPhase.Swapped && _applyCommitted)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension removing Studio old files directory: " + _oldDir);
                    StudioInstallPaths.DeleteDirectoryIfExists(_oldDir);
                }
                else if (StudioInstallPaths.DirectoryExists(_oldDir))
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, string.Format(
                        "StudioBAExtension keeping {0} for recovery (phase={1}, applyCommitted={2}).", _oldDir, _phase, _applyCommitted));
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, string.Format(
                    "StudioBAExtension failed to clean Studio stage state: {0}", exception));
            }
        }
        /// <summary>
        /// Drops the ready signal file into the signal dir given by the
        /// StudioUpdateSignalDir variable; does nothing when it is not set.
        /// </summary>
        private static void WriteStagedReadySignal()
        {
            string signalDir = WixBA.SetupModel.SafeStringVariable("StudioUpdateSignalDir");
            if (string.IsNullOrEmpty(signalDir))
                return;
            try
            {
                Directory.CreateDirectory(StudioInstallPaths.ToLongPath(signalDir));
                StudioInstallPaths.WriteEmptyFile(Path.Combine(signalDir, StagedReadySignalFile));
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension wrote staged.ready signal in " + signalDir);
            }
            catch (Exception ex)
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension failed to write staged.ready signal: " + ex.Message);
                // Rethrown so Run stops before the wait and the swap.
                throw;
            }
        }
        /// <summary>
        /// Backoff schedule (ms) for the bounded file-system retries.
        /// </summary>
        private static readonly int[] SwapRetryBackoffMs =
        {
            250, 500, 1000, 2000, 4000, 8000, 15000
        };
        /// <summary>
        /// Quick staccato retries BEFORE any prompt: a momentary file handle
        /// (scanner, indexer) should not make the user answer a prompt for
        /// something that resolves in half a second.
        /// </summary>
        private static readonly int[] PrePromptRetryBackoffMs = { 250, 500 };
        private static void MoveDirectoryWithRetry(string operation, string source, string destination)
        {
            RunWithRetry(operation, () =>
                Directory.Move(StudioInstallPaths.ToLongPath(source), StudioInstallPaths.ToLongPath(destination)),
                "Source=" + source + ", Destination=" + destination);
        }
        /// <summary>
        /// MoveDirectoryWithRetry for the swap itself: a persistent lock gets
        /// the locked-files prompt instead of failing the whole install with
        /// a bare "file in use".
        /// </summary>
        private static void MoveDirectoryWithRetryAndLockPrompt(string operation, string source, string destination)
        {
            RunWithRetryAndLockPrompt(operation, () =>
                Directory.Move(StudioInstallPaths.ToLongPath(source), StudioInstallPaths.ToLongPath(destination)),
                "Source=" + source + ", Destination=" + destination, source, destination);
        }
        /// <summary>
        /// Runs <paramref name="action"/> with the quick pre-prompt backoff;
        /// if the failure persists, asks the user through the locked-files
        /// prompt: success returns, an unavailable UI falls back to the full
        /// retry backoff, Cancel throws OperationCanceledException and any
        /// other answer rethrows the original error.
        /// </summary>
        internal static void RunWithRetryAndLockPrompt(
            string operation, Action action, string details, params string[] lockScanDirectories)
        {
            try
            {
                RunWithRetry(operation, action, details, PrePromptRetryBackoffMs);
            }
            catch (Exception exception)
            when (IsRetryableFileSystemException(exception))
            {
                WixBA.SetupModel.Engine.Log(LogLevel.Standard,
                    "StudioBAExtension " + operation + " still failing after quick retries; asking the user how to proceed. " + details + ". Error=" + exception.Message);
                // Each Yes runs the action once, with no backoff between the user's retries.
                switch (StudioLockedFilesPrompt.PromptUntilResolved(operation, action, details, lockScanDirectories))
                {
                    case StudioLockedFilesPrompt.Resolution.Succeeded:
                        WixBA.SetupModel.Engine.Log(LogLevel.Standard,
                            "StudioBAExtension " + operation + " succeeded after the locking application(s) were closed. " + details);
                        return;
                    case StudioLockedFilesPrompt.Resolution.Unavailable:
                        WixBA.SetupModel.Engine.Log(LogLevel.Standard,
                            "StudioBAExtension " + operation + " cannot prompt (no UI available); falling back to the retry backoff. " + details);
                        // With no UI, the full schedule runs after the quick retries, up to 31500
                        // ms of waiting in all. The last failure propagates as thrown.
                        RunWithRetry(operation, action, details, SwapRetryBackoffMs);
                        return;
                    case StudioLockedFilesPrompt.Resolution.Cancelled:
                        // The original file-system error is kept as the inner exception.
                        throw new OperationCanceledException("The user cancelled at the locked-files prompt while " + operation + ".", exception);
                    default:
                        throw;
                }
            }
        }
        private static void RunWithRetry(string operation, Action action, string details)
        {
            RunWithRetry(operation, action, details, SwapRetryBackoffMs);
        }
        /// <summary>
        /// Runs <paramref name="action"/> with bounded backoff for the
        /// retryable FS exceptions. Total wall time is
        /// sum(<paramref name="retryBackoffMs"/>) ~= 30 s for the default swap
        /// schedule; only UnauthorizedAccessException and IOException are
        /// retried.
        /// </summary>
        private static void RunWithRetry(string operation, Action action, string details, int[] retryBackoffMs)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    action();
                    if (attempt > 1)
                        WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                            "StudioBAExtension {0} succeeded on attempt {1}. {2}", operation, attempt, details));
                    return;
                }
                catch (Exception exception) when (IsRetryableFileSystemException(exception) && attempt <= retryBackoffMs.Length)
                {
                    // attempt starts at 1, so attempt N waits retryBackoffMs[N-1] before the next
                    // try.
                    int backoffMs = retryBackoffMs[attempt - 1];
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                        "StudioBAExtension {0} failed on attempt {1}; retrying in {2} ms. {3}. Error={4}",
                        operation, attempt, backoffMs, details, exception.Message));
                    Thread.Sleep(backoffMs);
                    attempt++;
                }
            }
        }
        private static bool IsRetryableFileSystemException(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException;
        }
        private enum SwapPhase
        {
            NotStarted = 0,
            FilesPlaced = 1,
            SwapStarted = 2,
            Swapped = 3,
        }
    }
}
