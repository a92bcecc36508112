// ---------------------------------------------------------------
// Class : - RoundedButton
// ---------------------------------------------------------------
// Summary :
//    Button of the setup pages
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  Button -> RoundedButton
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on Button does not reach it, only one keyed on
    /// RoundedButton.
    /// </summary>
    public class RoundedButton : Button
    {
    }
}
