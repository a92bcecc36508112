// Stand-in for WiX's WixToolset.BootstrapperApplicationApi package and the Burn engine:
// the application's side of the engine connection. The engine raises each event through
// the application's On... method; an application may override one to act first.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
        RelationType Relation { get; }
        string CommandLine { get; }
        string LayoutDirectory { get; }
    }

    /// <summary>
    /// This stub declares only the events its engine raises; the library's interface declares many
    /// more, such as DetectPackageBegin, PlanPackageComplete and ExecuteBegin, and a handler
    /// written for one of those has nothing to attach to here.
    /// </summary>
    public interface IDefaultBootstrapperApplication
    {
        event EventHandler<DetectBeginEventArgs> DetectBegin;
        event EventHandler<DetectRelatedBundleEventArgs> DetectRelatedBundle;
        event EventHandler<DetectRelatedBundlePackageEventArgs> DetectRelatedBundlePackage;
        event EventHandler<DetectMsiFeatureEventArgs> DetectMsiFeature;
        event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete;
        event EventHandler<DetectCompleteEventArgs> DetectComplete;
        event EventHandler<PlanBeginEventArgs> PlanBegin;
        event EventHandler<PlanRelatedBundleTypeEventArgs> PlanRelatedBundleType;
        event EventHandler<PlanPackageBeginEventArgs> PlanPackageBegin;
        event EventHandler<PlanMsiFeatureEventArgs> PlanMsiFeature;
        event EventHandler<PlanMsiPackageEventArgs> PlanMsiPackage;
        event EventHandler<PlanCompleteEventArgs> PlanComplete;
        event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        event EventHandler<CacheCompleteEventArgs> CacheComplete;
        event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        event EventHandler<ProgressEventArgs> Progress;
        event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
        event EventHandler<ExecuteFilesInUseEventArgs> ExecuteFilesInUse;
        event EventHandler<ExecuteProcessCancelEventArgs> ExecuteProcessCancel;
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<ExecutePackageCompleteEventArgs> ExecutePackageComplete;
        event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        event EventHandler<ShutdownEventArgs> Shutdown;
    }

    /// <summary>Base of a bootstrapper application: Burn calls <see cref="Run"/> once the
    /// engine and command are set, and raises the events on its own thread.</summary>
    public abstract class BootstrapperApplication : IDefaultBootstrapperApplication
    {
        public IEngine Engine { get; internal set; }
        public IBootstrapperCommand Command { get; internal set; }

        public event EventHandler<DetectBeginEventArgs> DetectBegin;
        public event EventHandler<DetectRelatedBundleEventArgs> DetectRelatedBundle;
        public event EventHandler<DetectRelatedBundlePackageEventArgs> DetectRelatedBundlePackage;
        public event EventHandler<DetectMsiFeatureEventArgs> DetectMsiFeature;
        public event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanBeginEventArgs> PlanBegin;
        public event EventHandler<PlanRelatedBundleTypeEventArgs> PlanRelatedBundleType;
        public event EventHandler<PlanPackageBeginEventArgs> PlanPackageBegin;
        public event EventHandler<PlanMsiFeatureEventArgs> PlanMsiFeature;
        public event EventHandler<PlanMsiPackageEventArgs> PlanMsiPackage;
        public event EventHandler<PlanCompleteEventArgs> PlanComplete;
        public event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        public event EventHandler<CacheCompleteEventArgs> CacheComplete;
        public event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
        public event EventHandler<ExecuteFilesInUseEventArgs> ExecuteFilesInUse;
        public event EventHandler<ExecuteProcessCancelEventArgs> ExecuteProcessCancel;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<ExecutePackageCompleteEventArgs> ExecutePackageComplete;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        public event EventHandler<ShutdownEventArgs> Shutdown;

        /// <summary>The application's own run: returns when the application is done.</summary>
        protected internal abstract void Run();

        protected internal virtual void OnDetectBegin(DetectBeginEventArgs e) => DetectBegin?.Invoke(this, e);
        protected internal virtual void OnDetectRelatedBundle(DetectRelatedBundleEventArgs e) => DetectRelatedBundle?.Invoke(this, e);
        protected internal virtual void OnDetectRelatedBundlePackage(DetectRelatedBundlePackageEventArgs e) => DetectRelatedBundlePackage?.Invoke(this, e);
        protected internal virtual void OnDetectMsiFeature(DetectMsiFeatureEventArgs e) => DetectMsiFeature?.Invoke(this, e);
        protected internal virtual void OnDetectPackageComplete(DetectPackageCompleteEventArgs e) => DetectPackageComplete?.Invoke(this, e);
        protected internal virtual void OnDetectComplete(DetectCompleteEventArgs e) => DetectComplete?.Invoke(this, e);
        protected internal virtual void OnPlanBegin(PlanBeginEventArgs e) => PlanBegin?.Invoke(this, e);
        protected internal virtual void OnPlanRelatedBundleType(PlanRelatedBundleTypeEventArgs e) => PlanRelatedBundleType?.Invoke(this, e);
        protected internal virtual void OnPlanPackageBegin(PlanPackageBeginEventArgs e) => PlanPackageBegin?.Invoke(this, e);
        protected internal virtual void OnPlanMsiFeature(PlanMsiFeatureEventArgs e) => PlanMsiFeature?.Invoke(this, e);
        protected internal virtual void OnPlanMsiPackage(PlanMsiPackageEventArgs e) => PlanMsiPackage?.Invoke(this, e);
        protected internal virtual void OnPlanComplete(PlanCompleteEventArgs e) => PlanComplete?.Invoke(this, e);
        protected internal virtual void OnApplyBegin(ApplyBeginEventArgs e) => ApplyBegin?.Invoke(this, e);
        protected internal virtual void OnCacheComplete(CacheCompleteEventArgs e) => CacheComplete?.Invoke(this, e);
        protected internal virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs e) => ExecutePackageBegin?.Invoke(this, e);
        protected internal virtual void OnExecuteProgress(ExecuteProgressEventArgs e) => ExecuteProgress?.Invoke(this, e);
        protected internal virtual void OnProgress(ProgressEventArgs e) => Progress?.Invoke(this, e);
        protected internal virtual void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs e) => ExecuteMsiMessage?.Invoke(this, e);
        protected internal virtual void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs e) => ExecuteFilesInUse?.Invoke(this, e);
        protected internal virtual void OnExecuteProcessCancel(ExecuteProcessCancelEventArgs e) => ExecuteProcessCancel?.Invoke(this, e);
        protected internal virtual void OnError(ErrorEventArgs e) => Error?.Invoke(this, e);
        protected internal virtual void OnExecutePackageComplete(ExecutePackageCompleteEventArgs e) => ExecutePackageComplete?.Invoke(this, e);
        protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs e) => ApplyComplete?.Invoke(this, e);
        protected internal virtual void OnShutdown(ShutdownEventArgs e) => Shutdown?.Invoke(this, e);
    }

    internal sealed class BootstrapperCommand : IBootstrapperCommand
    {
        public LaunchAction Action { get; set; }
        public Display Display { get; set; }
        public RelationType Relation { get; set; }
        public string CommandLine { get; set; }
        public string LayoutDirectory { get; set; }
    }
}
