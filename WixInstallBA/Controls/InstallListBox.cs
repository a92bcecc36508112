// ---------------------------------------------------------------
// Class : - InstallListBox
// ---------------------------------------------------------------
// Summary :
//    List box of the setup pages
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  ListBox -> InstallListBox
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on ListBox does not reach it, only one keyed on
    /// InstallListBox.
    /// </summary>
    public class InstallListBox : ListBox
    {
    }
}
