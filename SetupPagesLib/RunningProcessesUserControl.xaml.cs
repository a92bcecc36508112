/*
 * Turns the engine's files-in-use report into a modal page that lists the processes holding those
 * files. The engine handler builds a RunningAppsViewModel whose rescan callback resolves report
 * entries to processes. It then posts the page to the UI dispatcher with the model stored in the
 * control's Tag and waits on the model's result. The Retry and Cancel buttons read the model back
 * from Tag, and a setup-wide cancel event also cancels it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for RunningProcessesUserControl.xaml
    /// </summary>
    public partial class RunningProcessesUserControl : UserControlBase
    {
        public RunningProcessesUserControl()
        {
            InitializeComponent();
            // Subscribed in the constructor, so each instance of this control adds its own handler
            // to the engine event.
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.ExecuteFilesInUse += BootstrapperApplication_ExecuteFilesInUse;
        }

        #region Engine Events

        /// <summary>
        /// The engine reports files in use: the applications holding them are shown and the
        /// engine waits until they are closed (Retry) or the user cancels.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void BootstrapperApplication_ExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
        {
            // The callback refers to runningApps itself, so the variable is declared first; the
            // lambda captures the variable, not its value at creation.
            RunningAppsViewModel runningApps = null;
            runningApps = new RunningAppsViewModel(() => AddRunningApps(runningApps, e.Files ?? new List<string>()));
            // The first scan runs before the check below reads Applications.Count.
            runningApps.ReScan();
            // a passive run asks nothing: the engine's own answer stands
            if (runningApps.Applications.Count == 0 || WixInstallBA.WixInstallBA.SetupView == null || WixInstallBA.WixInstallBA.WixInstallBADispatcher == null || WixInstallBA.WixInstallBA.SetupModel.Display != Display.Full)
            {
                // Returning here leaves e.Result as the engine set it, so the handler does not
                // wait for the user.
                return;
            }

            // The page is posted to the dispatcher and not shown synchronously, because this
            // thread goes on to block in Wait below.
            ShowRunningApps(runningApps);
            // any cancel of the setup ends the wait
            RegisteredWaitHandle cancelWait = ThreadPool.RegisterWaitForSingleObject(WixInstallBA.WixInstallBA.SetupModel.CancelledEvent, (state, timedOut) => runningApps.Cancel(), null, Timeout.Infinite, true);
            // A Cancelled outcome maps to Result.Cancel; any other outcome maps to Retry, so the
            // engine checks the files again.
            e.Result = runningApps.Wait() == WixInstallBA.RunningAppResult.Cancelled ? Result.Cancel : Result.Retry;
            // Unregistering after the wait keeps a later setup cancel from calling Cancel on this
            // finished model.
            cancelWait.Unregister(null);
        }

        /// <summary>
        /// Adds the running processes that the files-in-use report names: by process id or by
        /// process (executable) name.
        /// </summary>
        /// <param name="runningApps"></param>
        /// <param name="files"></param>
        static void AddRunningApps(RunningAppsViewModel runningApps, IList<string> files)
        {
            // Blank entries are skipped.
            foreach (string file in files.Where(f => !string.IsNullOrWhiteSpace(f)))
            {
                int processId;
                // An entry that parses as an integer, e.g. "4312", is matched as a process id
                // against every running process; any other entry, e.g. "C:\app\tool.exe", is
                // looked up by the name "tool".
                Process[] processes = int.TryParse(file, out processId)
                    ? Process.GetProcesses().Where(p => p.Id == processId).ToArray()
                    : Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file));
                // Processes whose id is already listed are skipped, so a process named both by id
                // and by executable name appears once.
                foreach (Process process in processes.Where(p => !runningApps.Applications.Any(a => a.ProcessId == p.Id)))
                {
                    runningApps.Applications.Add(new RunningApp { Name = process.ProcessName, ProcessId = process.Id });
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns Tag only when its type's full name matches RunningAppsViewModel; members are
        /// then bound at run time through dynamic.
        /// </summary>
        dynamic ViewModel
        {
            get
            {
                if (this.Tag?.GetType().FullName != typeof(RunningAppsViewModel).FullName)
                {
                    return null;
                }

                return this.Tag;
            }
        }

        #endregion

        #region Button Click Events

        /// <summary>
        /// The modal page stays open while any application is still listed; once a rescan finds
        /// none, the model is completed before the page closes.
        /// </summary>
        void ButtonClick_Retry(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ReScan();

                if (ViewModel.Applications.Count == 0)
                {
                    ViewModel.Complete();
                    ButtonClick_PageChange_ModalBack(this, null, false);
                }
            }
        }

        /// <summary>
        /// With a model present, the model is cancelled first and then the application-wide cancel
        /// handler runs; without one, only the handler runs.
        /// </summary>
        void ButtonClick_Cancel(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.Cancel();
            }

            ButtonClick_CancelApplication(sender, e);
        }

        #endregion

        #region Fluent Method

        /// <summary>
        /// BeginInvoke returns at once. A missing dispatcher, a missing page, or a parent that is
        /// not a UserControl ends the call without showing anything.
        /// </summary>
        public static void ShowRunningApps(RunningAppsViewModel runningApps)
        {
            var dispatcher = WixInstallBA.WixInstallBA.WixInstallBADispatcher;

            if (dispatcher == null)
            {
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                var runningAppsPage = WixInstallBA.WixInstallBA.SetupView?.GetPageByName("RunningProcessesPage");
                if (runningAppsPage == null)
                {
                    return;
                }
                if (!(runningAppsPage.Parent is System.Windows.Controls.UserControl control))
                {
                    return;
                }

                // Tag is what the ViewModel property reads back in the button handlers.
                control.Tag = runningApps;
                // The list binds to the same model instance, so rescans update what it shows.
                if (control.FindName("ApplicationsListBox") is System.Windows.Controls.ItemsControl applicationsListBox)
                {
                    applicationsListBox.DataContext = runningApps;
                }

                WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Modal(control, null, runningAppsPage, true);
            }));
        }

        #endregion
    }
}
