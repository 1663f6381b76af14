/*
 * Response holding the shared result and a list of code results that starts empty, not null.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class ValidationMarkingCodeResponse : IKkmResponse
	{
		public ResponseResult							Result			{ get; set; }
		public List<ValidationMarkingCodeResult>		Codes			{ get; set; } = new List<ValidationMarkingCodeResult>();
	}
}
