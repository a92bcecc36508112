// ---------------------------------------------------------------
// Class : - InfoCardButton
// ---------------------------------------------------------------
// Summary :
//    Button of a choice card (maintenance and preference pages)
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  Button -> InfoCardButton
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on Button does not reach it, only one keyed on
    /// InfoCardButton.
    /// </summary>
    public class InfoCardButton : Button
    {
    }
}
