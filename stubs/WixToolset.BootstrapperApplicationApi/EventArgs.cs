// Stand-in for WiX's WixToolset.BootstrapperApplicationApi package and the Burn engine:
// the event arguments the engine raises. Handlers change the settable properties and the
// engine reads them back.
using System;
using System.Collections.Generic;

namespace WixToolset.BootstrapperApplicationApi
{
    public class CancellableEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// In the library, the descriptive properties of these arguments, such as Installed, PackageId
    /// or RecommendedState, are read-only to handlers, and only outcome properties such as Cancel,
    /// State, Action or Result can be set. In this stub every property has a public setter, so a
    /// handler can change values that the real engine would not let it change.
    /// </summary>
    public class DetectBeginEventArgs : CancellableEventArgs
    {
        public bool Installed { get; set; }
        public int PackageCount { get; set; }
    }

    public class DetectRelatedBundleEventArgs : CancellableEventArgs
    {
        public string ProductCode { get; set; }
        public RelationType RelationType { get; set; }
        public bool PerMachine { get; set; }
        public string Version { get; set; }
    }

    public class DetectRelatedBundlePackageEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public string ProductCode { get; set; }
        public RelationType RelationType { get; set; }
        public bool PerMachine { get; set; }
        public string Version { get; set; }
    }

    public class DetectMsiFeatureEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public string FeatureId { get; set; }
        public FeatureState State { get; set; }
    }

    public class DetectPackageCompleteEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public int Status { get; set; }
        public PackageState State { get; set; }
    }

    public class DetectCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
        public bool EligibleForCleanup { get; set; }
    }

    public class PlanBeginEventArgs : CancellableEventArgs
    {
        public int PackageCount { get; set; }
    }

    public class PlanRelatedBundleTypeEventArgs : CancellableEventArgs
    {
        public string BundleCode { get; set; }
        public RelatedBundlePlanType RecommendedType { get; set; }
        public RelatedBundlePlanType Type { get; set; }
    }

    public class PlanPackageBeginEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public PackageState CurrentState { get; set; }
        public RequestState RecommendedState { get; set; }
        public RequestState State { get; set; }
    }

    public class PlanMsiFeatureEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public string FeatureId { get; set; }
        public FeatureState RecommendedState { get; set; }
        public FeatureState State { get; set; }
    }

    public class PlanMsiPackageEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public ActionState Action { get; set; }
        public BOOTSTRAPPER_MSI_FILE_VERSIONING FileVersioning { get; set; }
    }

    public class PlanCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
    }

    public class ApplyBeginEventArgs : CancellableEventArgs
    {
        public int PhaseCount { get; set; }
    }

    public class CacheCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
    }

    public class ExecutePackageBeginEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public ActionState Action { get; set; }
        public bool ShouldExecute { get; set; }
        public int UiLevel { get; set; }
        public bool DisableExternalUiHandler { get; set; }
    }

    public class ExecuteProgressEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public int ProgressPercentage { get; set; }
        public int OverallPercentage { get; set; }
    }

    public class ProgressEventArgs : CancellableEventArgs
    {
        public int ProgressPercentage { get; set; }
        public int OverallPercentage { get; set; }
    }

    public class ExecuteMsiMessageEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public string Message { get; set; }
    }

    public class ExecuteFilesInUseEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public IList<string> Files { get; set; }
        public Result Result { get; set; }
    }

    public class ExecuteProcessCancelEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public int ProcessId { get; set; }
        public BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION Recommendation { get; set; }
        public BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION Action { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public ErrorType ErrorType { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int UIHint { get; set; }
        public IList<string> Data { get; set; }
        public Result Recommendation { get; set; }
        public Result Result { get; set; }
    }

    public class ExecutePackageCompleteEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public ActionState Action { get; set; }
        public int Status { get; set; }
        public ApplyRestart Restart { get; set; }
        public int HResult => Status;
    }

    public class ApplyCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
        public ApplyRestart Restart { get; set; }
    }

    public class ShutdownEventArgs : EventArgs
    {
        public BOOTSTRAPPER_SHUTDOWN_ACTION Action { get; set; }
    }
}
