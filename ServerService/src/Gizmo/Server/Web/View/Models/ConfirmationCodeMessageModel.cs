/*
 * Confirmation code view model adding nothing to its base class.
 */
namespace Gizmo.Server.Web.View.Models
{
    public class ConfirmationCodeMessageModel : ConfirmationCodeModelBase
    {
    }
}
