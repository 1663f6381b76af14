/*
 * Device-status response: the shared result, check and session counters, a line length and a URL,
 * with a nested data object of mode flags, dates and registration strings.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common.Enums;
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using System;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class GetDataKktResponse : IKkmResponse
	{
		public ResponseResult			Result			{ get; set; }
		public int						CheckNumber		{ get; set; }
		public int						SessionNumber	{ get; set; }
		public int						LineLength		{ get; set; }
		/// <summary>
		/// Initialized to an empty data object, so a new response never has Data null unless it is
		/// reassigned.
		/// </summary>
		public GetDataKktResponseData	Data			{ get; set; } = new GetDataKktResponseData();
		public string					Url				{ get; set; } = string.Empty;
	}

	public sealed class GetDataKktResponseData
	{
		public bool			AutomaticMode			{ get; set; }
		/// <summary>
		/// Every string field in this class starts as empty rather than null.
		/// </summary>
		public string		AddressSettle			{ get; set; } = string.Empty;
		public bool			BsoMode					{ get; set; }
		public bool			EncryptionMode			{ get; set; }
		/// <summary>
		/// Unset DateTime fields keep DateTime.MinValue, the default for the struct.
		/// </summary>
		public DateTime		FnDateEnd				{ get; set; }
		public bool			FnIsFiscal				{ get; set; }
		public string		FnNumber				{ get; set; } = string.Empty;
		public bool			InternetMode			{ get; set; }
		public DateTime		OfdDateErrorDoc			{ get; set; }
		public int			OfdNumErrorDoc			{ get; set; }
		/// <summary>
		/// All bool flags default to false when not provided.
		/// </summary>
		public bool			OfflineMode				{ get; set; }
		public string		OfdInn					{ get; set; } = string.Empty;
		public string		InnOrganization			{ get; set; } = string.Empty;
		public string		KktNumber				{ get; set; } = string.Empty;
		public string		OfdName					{ get; set; } = string.Empty;
		public string		NameOrganization		{ get; set; } = string.Empty;
		public string		OfdError				{ get; set; } = string.Empty;
		public string		OfdPortServer			{ get; set; } = string.Empty;
		public string		RegNumber				{ get; set; } = string.Empty;
		public bool			ServiceMode				{ get; set; }
		/// <summary>
		/// Takes the zero value of the SessionState enum when not set.
		/// </summary>
		public SessionState	SessionState			{ get; set; }
		public string		TaxVariant				{ get; set; } = string.Empty;
		public string		OfdUrl					{ get; set; } = string.Empty;
		public string		OfdUrlServer			{ get; set; } = string.Empty;
	}
}
