// ---------------------------------------------------------------
// Class : - RoundedTextBox
// ---------------------------------------------------------------
// Summary :
//    Text box of the setup pages
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  TextBox -> RoundedTextBox
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on TextBox does not reach it, only one keyed on
    /// RoundedTextBox.
    /// </summary>
    public class RoundedTextBox : TextBox
    {
    }
}
