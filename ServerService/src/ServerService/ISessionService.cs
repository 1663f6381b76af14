/*
 * Per-session overtime control: allow overtime minutes, disallow overtime, or offer package
 * prolongation.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Model;

namespace ServerService
{
    public interface ISessionService
    {
        void SessionDemandOvertimeAllow(int sessionId, decimal minutes);

        void SessionDemandOvertimeDisAllow(int sessionId);

        void SessionProlongPackageOffer(int sessionId);
    }
}
