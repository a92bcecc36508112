/*
 * Lets a thread wait for the user's decision about running applications. Wait blocks on a static
 * ManualResetEvent until Complete or Cancel records a result and signals it. ReScan empties the
 * observable list and invokes the caller-supplied action, logging any exception through the
 * engine.
 */
namespace SetupPagesLib
{
    using System;
    using System.Collections.ObjectModel;
    using System.Threading;
    using WixInstallBA;

    public class RunningAppsViewModel
    {
        private readonly Action _rescanAction;
        private static ManualResetEvent s_resetEvent = new ManualResetEvent(false);
        private RunningAppResult _result;
        private ObservableCollection<RunningApp> _runningApps;

        public RunningAppsViewModel(Action rescanAction)
        {
            // Each new instance replaces the shared static event with an unsignaled one, so a Wait
            // blocks again even if an earlier instance had already signaled.
            s_resetEvent = new ManualResetEvent(false);
            this._rescanAction = rescanAction;
        }

        public ObservableCollection<RunningApp> Applications
        {
            get
            {
                // The list is created on first access, so Applications never returns null.
                if (this._runningApps == null)
                {
                    this._runningApps = new ObservableCollection<RunningApp>();
                }

                return this._runningApps;
            }
        }

        public void ReScan()
        {
            try
            {
                this.Applications.Clear();
                this._rescanAction();
            }
            catch (Exception ex)
            {
                WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Error, string.Format("Failed rescan with error {0}", ex.ToString()));
            }
        }

        public void Complete()
        {
            this._result = RunningAppResult.Completed;
            s_resetEvent.Set();
        }

        public void Cancel()
        {
            this._result = RunningAppResult.Cancelled;
            s_resetEvent.Set();
        }

        public RunningAppResult Wait()
        {
            s_resetEvent.WaitOne();
            return this._result;
        }
    }

    public class RunningApp
    {
        public string Name { get; set; }

        public int ProcessId { get; set; }
    }
}
