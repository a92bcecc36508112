// Stand-in for WiX's WixToolset.BootstrapperApplicationApi package and the Burn engine:
// the enumerations the bootstrapper application and its extensions use.
namespace WixToolset.BootstrapperApplicationApi
{
    public enum LaunchAction { Unknown, Help, Layout, Uninstall, Cache, Install, Modify, Repair, UpdateReplace, UpdateReplaceEmbedded }

    public enum Display { Unknown, Embedded, None, Passive, Full }

    public enum RelationType { None, Detect, Upgrade, Addon, Patch, Dependent, Update }

    public enum LogLevel { None, Standard, Verbose, Debug, Error }

    public enum PackageState { Unknown, Absent, Present }

    public enum RequestState { None, ForceAbsent, Absent, Present, ForcePresent, Repair }

    public enum ActionState { None, Uninstall, Install, Modify, Repair }

    /// <summary>
    /// This stub has fewer members than the library's enum (no Advertised or Source), so numeric
    /// values can differ from it.
    /// </summary>
    public enum FeatureState { Unknown, Absent, Local }

    public enum RelatedBundlePlanType { None, Downgrade, Upgrade }

    public enum ApplyRestart { None, RestartRequired }

    public enum ErrorType { Elevate, WindowsInstaller, ExePackage }

    public enum Result { Error = -1, None, Ok, Cancel, Abort, Retry, Ignore, Yes, No }

    public enum BOOTSTRAPPER_MSI_FILE_VERSIONING { Missing, Older, Equal, All }

    public enum BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION { Abandon, Wait }

    public enum BOOTSTRAPPER_SHUTDOWN_ACTION { None, Restart }
}
