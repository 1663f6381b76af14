namespace Gizmo.Web.Api.Models;

public class UserCreditInfo
{
}
