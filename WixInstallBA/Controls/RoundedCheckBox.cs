// ---------------------------------------------------------------
// Class : - RoundedCheckBox
// ---------------------------------------------------------------
// Summary :
//    Check box of the setup pages
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  CheckBox -> RoundedCheckBox
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on CheckBox does not reach it, only one keyed on
    /// RoundedCheckBox.
    /// </summary>
    public class RoundedCheckBox : CheckBox
    {
    }
}
