// ---------------------------------------------------------------
// Class : - InstallTreeView
// ---------------------------------------------------------------
// Summary :
//    Tree view of the setup pages (feature tree)
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  TreeView -> InstallTreeView
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on TreeView does not reach it, only one keyed on
    /// InstallTreeView.
    /// </summary>
    public class InstallTreeView : TreeView
    {
    }
}
