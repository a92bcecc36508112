// ---------------------------------------------------------------
// Class : - RoundedRadioButton
// ---------------------------------------------------------------
// Summary :
//    Radio button of the setup pages
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  RadioButton -> RoundedRadioButton
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on RadioButton does not reach it, only one keyed on
    /// RoundedRadioButton.
    /// </summary>
    public class RoundedRadioButton : RadioButton
    {
    }
}
