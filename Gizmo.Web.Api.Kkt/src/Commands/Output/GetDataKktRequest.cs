/*
 * Device-data request. Its command literal is spelled "GetDataKKT" in upper case, unlike the class
 * name, and the reply maps to GetDataKktResponse.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetDataKktRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetDataKKT";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
    }
}
