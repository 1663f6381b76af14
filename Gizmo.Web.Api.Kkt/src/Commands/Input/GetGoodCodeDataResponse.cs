/*
 * Reply to a product-code lookup. It wraps a single GetGoodCodeDataResponseProductCode that holds
 * the parse outcome, the barcode in several forms, the identifiers pulled from it and an error
 * text.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using System.Collections.Generic;
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class GetGoodCodeDataResponse : CommandResponse
    {
        /// <summary>
        /// Built eagerly, so DataProductCode is non-null even when the reply carries no product
        /// block.
        /// </summary>
        public GetGoodCodeDataResponseProductCode DataProductCode { get; set; } = new GetGoodCodeDataResponseProductCode();
    }

    internal sealed class GetGoodCodeDataResponseProductCode
    {
        /// <summary>
        /// IsParsed is false by default, so an empty reply reads as unparsed.
        /// </summary>
        public bool IsParsed { get; set; }
        public bool ContainsSerialNumber { get; set; }
        public string BarCode { get; set; } = string.Empty;
        public string RepresentationBarCode { get; set; } = string.Empty;
        public string EAN { get; set; } = string.Empty;
        public string GTIN { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MarkingCodeBase64 { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty, never null unless replaced. Keys and values are both plain strings, with
        /// no typed parsing.
        /// </summary>
        public Dictionary<string, string> DataBarCode { get; set; } = new Dictionary<string, string>();
        public string ProductCodeType { get; set; } = string.Empty;
        /// <summary>
        /// Errors is a single string, not a collection, and it is empty when there are no errors.
        /// </summary>
        public string Errors { get; set; } = string.Empty;
    }
}
