using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using WixBA = WixInstallBA.WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// "iTwin Studio files are in use" prompt: a modal Yes/No dialog listing
    /// the processes running from the locked folders. Yes retries the
    /// operation (and asks again while it still fails), No cancels. Without
    /// a full UI the prompt is unavailable.
    /// </summary>
    internal static class StudioLockedFilesPrompt
    {
        /// <summary>How a prompt ended.</summary>
        internal enum Resolution
        {
            /// <summary>The retried operation succeeded.</summary>
            Succeeded,
            /// <summary>No UI to prompt on; nothing was retried.</summary>
            Unavailable,
            /// <summary>The user declined (or the UI went away).</summary>
            Cancelled,
        }

        /// <summary>
        /// The calling thread wakes this often, so a dispatcher shutdown is noticed within half a
        /// second even when no answer ever comes.
        /// </summary>
        private const int AnswerPollIntervalMs = 500;

        /// <summary>
        /// Prompts until <paramref name="retryAction"/> succeeds after a Yes
        /// (Succeeded) or the user answers No (Cancelled); Unavailable when
        /// there is no full UI. Runs the dialog on the UI thread while the
        /// calling thread waits for the answer; the action runs on the
        /// calling thread. Errors of the action other than IO/access errors
        /// are thrown.
        /// </summary>
        internal static Resolution PromptUntilResolved(string operation, Action retryAction, string details, string[] lockScanDirectories)
        {
            if (!IsPromptAvailable())
            {
                WixBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension locked-files prompt unavailable (no full UI) while " + operation + ". " + details);
                return Resolution.Unavailable;
            }

            int attempt = 0;
            while (true)
            {
                attempt++;
                // The locking processes are scanned again on every attempt, so the list drops
                // processes the user closed since the last prompt.
                string dialogDetails = DescribeLockers(operation, details, lockScanDirectories);
                WixBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format(
                    "StudioBAExtension showing locked-files prompt (attempt {0}) while {1}. {2}", attempt, operation, details));

                bool? accepted = AskOnUiThread(
                    Properties.Resources.Prompt_LockedFilesTitle,
                    Properties.Resources.Prompt_LockedFilesMessage,
                    dialogDetails);
                if (accepted == null)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension locked-files prompt could not be shown while " + operation + ".");
                    // No dialog on the first attempt means the user never saw a prompt, so the
                    // caller may fall back to unattended retries. On a later attempt the user
                    // already answered Yes at least once, and this counts as a cancel.
                    return attempt == 1 ? Resolution.Unavailable : Resolution.Cancelled;
                }
                if (accepted == false)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension user cancelled at the locked-files prompt while " + operation + ". " + details);
                    return Resolution.Cancelled;
                }

                try
                {
                    // The action runs here on the calling thread, not on the UI thread. IO and
                    // access errors loop back to a new prompt; any other exception leaves the
                    // method.
                    retryAction();
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension " + operation + " succeeded after the locked-files prompt. " + details);
                    return Resolution.Succeeded;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension " + operation + " still failing after the user retried; asking again. " + details + ". Error=" + exception.Message);
                }
            }
        }

        /// <summary>A prompt needs the window (SetupView) and a full display.</summary>
        private static bool IsPromptAvailable()
        {
            if (WixBA.SetupView == null || WixBA.SetupModel == null)
                return false;
            IBootstrapperCommand command = WixBA.SetupModel.Command;
            // A missing command is treated as a full UI.
            return command == null || command.Display == Display.Full;
        }

        /// <summary>
        /// Shows the Yes/No dialog on the UI thread and waits for the
        /// answer: true = Yes, false = No, null = no dialog could be shown.
        /// </summary>
        private static bool? AskOnUiThread(string title, string message, string details)
        {
            Dispatcher dispatcher = WixBA.WixInstallBADispatcher;
            // Without a running dispatcher the show action would never run, so no dialog can be
            // shown.
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return null;

            // accepted and failed are written on the UI thread and read here only after answered
            // is set.
            var answered = new ManualResetEventSlim(false);
            bool accepted = false;
            bool failed = false;
            Action show = () =>
            {
                try
                {
                    WixBA.SetupView.ShowModalDialog(
                        title,
                        message,
                        details,
                        () =>
                        {
                            accepted = true;
                            answered.Set();
                            return (true, null);
                        },
                        () =>
                        {
                            accepted = false;
                            answered.Set();
                        },
                        WixInstallBA.SetupView.DialogType.YesNoButtons);
                }
                catch (Exception ex)
                {
                    WixBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not show the locked-files prompt: " + ex.Message);
                    failed = true;
                    answered.Set();
                }
            };

            // BeginInvoke rather than Invoke: the calling thread keeps polling, so it can return
            // null if the dispatcher shuts down before the user answers.
            dispatcher.BeginInvoke(show);
            while (!answered.Wait(AnswerPollIntervalMs))
            {
                if (dispatcher.HasShutdownStarted)
                    return null;
            }

            if (failed)
                return null;
            return accepted;
        }

        /// <summary>
        /// The dialog's details: the operation, its details and the
        /// processes running from the scanned folders.
        /// </summary>
        private static string DescribeLockers(string operation, string details, string[] lockScanDirectories)
        {
            var dialogDetails = new StringBuilder();
            dialogDetails.AppendLine(operation + ": " + details);
            // A null scan list is treated as empty, which gives a dialog listing no processes.
            IReadOnlyCollection<int> lockers = LockingProcessDetector.GetRunningProcessIds(lockScanDirectories ?? new string[0]);
            foreach (int processId in lockers)
            {
                using (Process process = LockingProcessDetector.TryGetProcessById(processId))
                {
                    // A process that is already gone is left out of the list.
                    if (process == null)
                        continue;
                    string name;
                    try
                    {
                        name = process.ProcessName;
                    }
                    catch (InvalidOperationException)
                    {
                        continue; // exited meanwhile
                    }
                    dialogDetails.AppendLine(string.Format("{0} (PID {1})", name, processId));
                }
            }
            // Drops the newline left by the last AppendLine.
            return dialogDetails.ToString().TrimEnd();
        }
    }
}
