/*
 * Response listing devices: the shared result plus a list of units, each with a device number,
 * identifier and registration strings, status flags and dates.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using System;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class ListDevicesResponse : IKkmResponse
	{
		public ResponseResult						Result			{ get; set; }
		/// <summary>
		/// Starts as an empty list, so a new response enumerates zero units rather than failing on
		/// null.
		/// </summary>
		public List<ListDevicesResponseUnit>		Units			{ get; set; } = new List<ListDevicesResponseUnit>();
	}

	public sealed class ListDevicesResponseUnit
	{
		/// <summary>
		/// DateTime fields keep DateTime.MinValue when not set.
		/// </summary>
		public DateTime			AddDate				{ get; set; }
		public int				NumDevice			{ get; set; }
		public string			IdDevice			{ get; set; } = string.Empty;
		public string			IP					{ get; set; } = string.Empty;
		/// <summary>
		/// Flags default to false; the strings below start empty.
		/// </summary>
		public bool				Active				{ get; set; }
		public bool				FnIsFiscal			{ get; set; }
		public DateTime			FnDateEnd			{ get; set; }
		public DateTime			OfdDateErrorDoc		{ get; set; }
		public bool				FnMemOverflowl		{ get; set; }
		public string			OfdError			{ get; set; } = string.Empty;
		public int				OfdNumErrorDoc		{ get; set; }
		public bool				OnOff				{ get; set; }
		public bool				PaperOver			{ get; set; }
		public string			IdTypeDevice		{ get; set; } = string.Empty;
		public string			Inn					{ get; set; } = string.Empty;
		public string			KktNumber			{ get; set; } = string.Empty;
		public string			NameDevice			{ get; set; } = string.Empty;
		public string			TaxVariant			{ get; set; } = string.Empty;
	}
}
