// ---------------------------------------------------------------
// Class : - InstructionalText
// ---------------------------------------------------------------
// Summary :
//    Instruction text of a page (may hold hyperlinks)
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  TextBlock -> InstructionalText
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Adds no members; an implicit style keyed on TextBlock does not reach it, only one keyed on
    /// InstructionalText.
    /// </summary>
    public class InstructionalText : TextBlock
    {
    }
}
