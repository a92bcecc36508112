// ---------------------------------------------------------------
// File : - Types.cs
// ---------------------------------------------------------------
// Summary :
//    The states, delegates and the extension contract of WixInstallBA
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using WixToolset.BootstrapperApplicationApi;

    /// <summary>State of the installation (and of one feature: Incomplete).</summary>
    public enum InstallState
    {
        Unknown,
        NotPresent,
        Present,
        Applied,
        Installed,
        Failure,
        Failed = Failure,
        Cancelled,
        Incomplete,
    }

    /// <summary>Check state of a node of the feature tree.</summary>
    public enum FeatureTreeNodeState
    {
        None,
        Partial,
        Selected,
    }

    /// <summary>Answer of the running applications page.</summary>
    public enum RunningAppResult
    {
        Completed,
        Cancelled,
    }

    public delegate void BundlePropertyChanged(object sender, string propertyName, string propertyValue);

    public delegate void LaunchActionChanged(object sender, LaunchAction e);

    /// <summary>An extension named in the configuration; it registers its engine event handlers.</summary>
    public interface IBeBootstrapperApplication
    {
        void Register(IDefaultBootstrapperApplication baApplication);
    }
}
