/*
 * Base view model holding a confirmation code, null until assigned.
 */
namespace Gizmo.Server.Web.View.Models
{
    public abstract class ConfirmationCodeModelBase 
    {
        public string ConfirmationCode { get; set; } = null!;
    }
}
