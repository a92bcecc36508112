// ---------------------------------------------------------------
// Class : - EndUserControlBase
// ---------------------------------------------------------------
// Summary :
//    Base of the pages that end the setup (Error, Finish)
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  UserControlBase -> EndUserControlBase
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    /// <summary>
    /// Adds no members; an implicit style keyed on UserControlBase does not reach it, only one
    /// keyed on this type.
    /// </summary>
    public class EndUserControlBase : UserControlBase
    {
    }
}
