/*
 * Response holding the shared result, check and session numbers as integers, and a QR code string
 * that defaults to empty.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class OpenShiftResponse : IKkmResponse
	{
		public ResponseResult				Result			{ get; set; }
		public int							CheckNumber		{ get; set; }
		public int							SessionNumber	{ get; set; }
		public string						QrCode			{ get; set; } = string.Empty;
	}
}
