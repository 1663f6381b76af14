/*
 * Response model that carries only the shared result object.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class GetDataCheckResponse : IKkmResponse
	{
		public ResponseResult			Result	{ get; set; }
	}
}
