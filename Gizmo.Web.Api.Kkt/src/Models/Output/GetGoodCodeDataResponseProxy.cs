/*
 * Response wrapping the shared result and a product-code object whose flags, key-value data and
 * string fields describe one code.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class GetGoodCodeDataResponse : IKkmResponse
	{
		public ResponseResult					Result		{ get; set; }
		/// <summary>
		/// Created on construction, so ProductCode is non-null on a new instance.
		/// </summary>
		public GetGoodCodeDataResponseProductCode ProductCode	{ get; set; } = new GetGoodCodeDataResponseProductCode();
	}

	public sealed class GetGoodCodeDataResponseProductCode
	{
		/// <summary>
		/// Both flags default to false.
		/// </summary>
		public bool						IsParsed				{ get; set; }
		public bool						ContainsSerialNumber	{ get; set; }
		/// <summary>
		/// Starts empty and uses the default ordinal, case-sensitive comparison for string keys.
		/// </summary>
		public Dictionary<string,string>	DataBarCode				{ get; set; } = new Dictionary<string, string>();
		public string					BarCode					{ get; set; } = string.Empty;
		public string					RepresentationBarCode	{ get; set; } = string.Empty;
		public string					Ean						{ get; set; } = string.Empty;
		public string					Gtin					{ get; set; } = string.Empty;
		public string					SerialNumber			{ get; set; } = string.Empty;
		public string					MarkingCodeBase64		{ get; set; } = string.Empty;
		public string					Errors					{ get; set; } = string.Empty;
		public string					ProductCodeType			{ get; set; } = string.Empty;
	}
}
