using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Staged-update sequencing gate: do not swap while Studio processes
    /// running from the install directory are still up.
    /// </summary>
    internal static class StudioUpdateGate
    {
        /// <summary>
        /// Bounded exit wait of 120 seconds, i.e. 120000 ms once converted by the deadline getters
        /// below.
        /// </summary>
        private const int DefaultExitWaitSeconds = 120;
        /// <summary>
        /// Sleep between polls, used only when no blocking process could be waited on, so the loop
        /// does not spin.
        /// </summary>
        private const int NonWaitablePollIntervalMs = 1000;
        /// <summary>
        /// For staged-update invocations only: blocks until the Studio
        /// processes running from the resolved install directory have exited.
        /// Returns immediately for any other invocation or when no install
        /// directory can be resolved.
        /// </summary>
        internal static void WaitForStudioExitIfNeeded()
        {
            if (!IsStudioDrivenStagedUpdate())
                return;

            string installDirectory = ResolveRunningInstallDirectory();
            if (string.IsNullOrWhiteSpace(installDirectory))
                return; // fresh install: nothing is running.

            // The check above has already passed, so this deadline is always Timeout.Infinite
            // (-1): the wait is unbounded and the locked-files prompt is never shown.
            WaitForProcessesFromInstallDirectory(installDirectory, GetExitWaitDeadlineMs());
        }
        /// <summary>
        /// True when the StudioUpdateSignalDir variable is set, i.e. this run
        /// is Studio's own staged update.
        /// </summary>
        internal static bool IsStudioDrivenStagedUpdate()
        {
            // Null and empty both count as "not a staged update"; any non-empty value, whatever it
            // is, enables the gate.
            return !string.IsNullOrEmpty(WixBA.SetupModel.SafeStringVariable("StudioUpdateSignalDir"));
        }

        /// <summary>
        /// Waits, with a bounded deadline, for processes running from
        /// <paramref name="installDirectory"/> to exit.
        /// </summary>
        internal static void WaitForStudioExit(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
                return;

            // Trimmed the same way as the resolved directory, so both entry points pass the
            // directory in the same form.
            WaitForProcessesFromInstallDirectory(
                StudioInstallPaths.TrimTrailingSeparators(installDirectory), GetBoundedExitWaitDeadlineMs());
        }

        /// <summary>
        /// The install directory of the running Studio: the registered
        /// install location, else the InstallDirectory variable. Returns null
        /// when neither is set.
        /// </summary>
        private static string ResolveRunningInstallDirectory()
        {
            // The registered install location takes precedence over the InstallDirectory variable.
            string appPath = StudioInstallRegistry.TryGetStudioInstallLocation();
            if (!string.IsNullOrWhiteSpace(appPath))
                return StudioInstallPaths.TrimTrailingSeparators(appPath);

            string installDirectory = WixBA.SetupModel.SafeStringVariable("InstallDirectory");
            if (!string.IsNullOrWhiteSpace(installDirectory))
                return StudioInstallPaths.TrimTrailingSeparators(installDirectory);

            return null;
        }

        /// <summary>
        /// Waits while processes running from
        /// <paramref name="installDirectory"/> are still up, logging the
        /// blocking PIDs. With a positive deadline the user is prompted first,
        /// and on timeout the remaining blockers are logged and a
        /// TimeoutException is thrown.
        /// </summary>
        private static void WaitForProcessesFromInstallDirectory(string installDirectory, int deadlineMs)
        {
            // Any deadline of zero or less, including Timeout.Infinite (-1), means unbounded: no
            // prompt and no timeout.
            bool bounded = deadlineMs > 0;
            // Prompt BEFORE entering the idle wait so a lock is disclosed
            // immediately; an unresolved prompt falls through to the wait.
            if (bounded && TryResolveViaLockedFilesPrompt(installDirectory))
                return;

            // Started after the prompt, so time the user spends in the prompt does not count
            // against the deadline.
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true)
            {
                // Re-queried on every pass because processes may exit or new ones may start
                // between iterations.
                IReadOnlyCollection<int> lockers = LockingProcessDetector.GetRunningProcessIds(new[] { installDirectory });
                if (lockers.Count == 0)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard,
                        "StudioBAExtension found no running Studio processes under " + installDirectory + "; swap can proceed.");
                    return;
                }

                string lockerIds = string.Join(", ", lockers);
                // Checked only after the empty check, so a directory that frees up right at the
                // deadline still succeeds.
                if (bounded && stopwatch.ElapsedMilliseconds >= deadlineMs)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, string.Format(
                        "StudioBAExtension timed out after {0} ms waiting for Studio process(es) under {1} to exit. Blocking PID(s): {2}. The swap will NOT be attempted.",
                        deadlineMs, installDirectory, lockerIds));
                    // Throwing is what keeps the swap from running; the caller sees the blocking
                    // PIDs in the message.
                    throw new TimeoutException(
                        "Timed out waiting for Studio process(es) under " + installDirectory + " to exit. Blocking PID(s): " + lockerIds + ".");
                }

                WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                    "StudioBAExtension waiting for {0} Studio process(es) under {1} to exit (the installer idles here until the user restarts/quits): {2}",
                    lockers.Count, installDirectory, lockerIds));

                // A false result means no process could be waited on, for example every PID had
                // already gone or could not be queried, so fall back to a fixed poll.
                if (!WaitForLockersToExit(lockers, bounded, deadlineMs, stopwatch))
                    System.Threading.Thread.Sleep(NonWaitablePollIntervalMs);
            }
        }

        /// <summary>
        /// Prompts about the locked install directory: returns true once the
        /// directory is free; false keeps the existing wait, which covers
        /// "no UI", "nothing running" and an unresolved prompt. Cancel throws
        /// OperationCanceledException.
        /// </summary>
        private static bool TryResolveViaLockedFilesPrompt(string installDirectory)
        {
            if (WixBA.SetupView == null)
                return false; // no UI to prompt on.
            // The prompt is shown only when something is actually running from the directory.
            if (LockingProcessDetector.GetRunningProcessIds(new[] { installDirectory }).Count == 0)
                return false; // nothing to disclose; the idle wait handles it.
            // The prompt retries AssertInstallDirectoryNotInUse until it stops throwing or the
            // user resolves it another way.
            switch (StudioLockedFilesPrompt.PromptUntilResolved(
                        "waiting for processes running from the install directory to exit",
                        () => AssertInstallDirectoryNotInUse(installDirectory),
                        "Directory=" + installDirectory, new[] { installDirectory }))
            {
                case StudioLockedFilesPrompt.Resolution.Succeeded:
                    return true;
                case StudioLockedFilesPrompt.Resolution.Cancelled:
                    // Cancel propagates as an exception so the caller stops rather than falling
                    // through to the idle wait.
                    throw new OperationCanceledException("User cancelled waiting for processes running from " + installDirectory + " to exit.");
                default: // Unavailable/Ignored: the existing idle wait, unchanged.
                    return false;
            }
        }

        /// <summary>Retry target for the prompt: throws while any process
        /// is still running from the install directory.</summary>
        private static void AssertInstallDirectoryNotInUse(string installDirectory)
        {
            IReadOnlyCollection<int> lockers = LockingProcessDetector.GetRunningProcessIds(new[] { installDirectory });
            if (lockers.Count > 0)
                throw new System.IO.IOException(string.Format("{0} process(es) still running from {1}.", lockers.Count, installDirectory));
        }

        /// <summary>
        /// Waits on each locker process in turn, within the remaining
        /// deadline. Returns whether any wait completed, so the outer loop
        /// only sleeps between polls when no process could be waited on.
        /// </summary>
        private static bool WaitForLockersToExit(IReadOnlyCollection<int> lockers, bool bounded, int deadlineMs, Stopwatch stopwatch)
        {
            bool anyWaitCompleted = false;
            foreach (int lockerPid in lockers)
            {
                using (Process lockerProcess = LockingProcessDetector.TryGetProcessById(lockerPid))
                {
                    if (lockerProcess == null)
                        continue; // already exited between catalogue and open
                    int remainingMs;
                    if (bounded)
                    {
                        // Clamped so the cast cannot overflow and a passed deadline gives 0, an
                        // immediate check. Example: 120000 ms deadline with 119500 ms elapsed
                        // gives 500 ms; 121000 ms elapsed gives 0.
                        long remaining = deadlineMs - stopwatch.ElapsedMilliseconds;
                        remainingMs = remaining <= 0 ? 0 : (int)Math.Min(remaining, int.MaxValue);
                    }
                    else
                    {
                        // Unbounded: blocks on each process in turn until it exits before moving
                        // to the next.
                        remainingMs = Timeout.Infinite;
                    }

                    if (WaitForProcessExit(lockerProcess, remainingMs))
                        anyWaitCompleted = true;
                }
            }
            return anyWaitCompleted;
        }

        /// <summary>Exit-wait deadline: unbounded (-1) for staged updates,
        /// bounded otherwise.</summary>
        private static int GetExitWaitDeadlineMs()
        {
            // 120 s × 1000 = 120000 ms.
            return IsStudioDrivenStagedUpdate() ? Timeout.Infinite : (DefaultExitWaitSeconds * 1000);
        }

        /// <summary>
        /// Always bounded, whether or not this is a staged update.
        /// </summary>
        private static int GetBoundedExitWaitDeadlineMs()
        {
            return DefaultExitWaitSeconds * 1000;
        }

        private static bool WaitForProcessExit(Process process, int timeoutMs)
        {
            using (process)
            {
                try
                {
                    if (!process.HasExited)
                        process.WaitForExit(timeoutMs);
                    // True means the process could be waited on, not that it exited; a timed-out
                    // wait also returns true, and the outer loop re-polls.
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // The process handle could not be queried or waited on; false lets the outer
                    // loop fall back to polling.
                    return false;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True when the planned action installs or updates the bundle
        /// (Install, UpdateReplace, UpdateReplaceEmbedded).
        /// </summary>
        internal static bool IsInstallOrUpdate(LaunchAction plannedAction)
        {
            switch (plannedAction)
            {
                case LaunchAction.Install:
                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    return true;
                default:
                    return false;
            }
        }
    }
}
