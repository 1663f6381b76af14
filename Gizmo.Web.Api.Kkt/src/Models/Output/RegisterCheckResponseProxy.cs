/*
 * Response for a registered check: the shared result, document and session counters, decimal
 * totals by payment kind, URL and QR strings, and a string map of marking-code validations; two
 * further classes model validation details.
 */
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class RegisterCheckResponse : IKkmResponse
	{
		public ResponseResult											Result					{ get; set; }
		public int														CheckNumber				{ get; set; }
		public int														SessionNumber			{ get; set; }
		public int														SessionCheckNumber		{ get; set; }
		public decimal													Cash					{ get; set; }
		public decimal													ElectronicPayment		{ get; set; }
		public decimal													AdvancePayment			{ get; set; }
		public decimal													Credit					{ get; set; }
		public decimal													CashProvision			{ get; set; }
		public string													Url						{ get; set; } = string.Empty;
		public string													QrCode					{ get; set; } = string.Empty;
		/// <summary>
		/// Starts empty; keys and values are plain strings.
		/// </summary>
		public Dictionary<string,string>								MarkingCodeValidations	{ get; set; } = new Dictionary<string, string>();
	}

	public sealed class RegisterCheckMarkingCodeValidationPR
	{
		public bool						ValidationResult		{ get; set; }
		public string					DecryptionResult		{ get; set; } = string.Empty;
		public bool						ValidationDisabled		{ get; set; }
		/// <summary>
		/// No initializer, so Log is null unless assigned.
		/// </summary>
		public RegisterCheckMarkingCodeValidationLog Log		{ get; set; }
	}

	public sealed class RegisterCheckMarkingCodeValidationKKT
	{
		/// <summary>
		/// Here the result is an int, whereas the other validation class uses a bool.
		/// </summary>
		public int						ValidationResult		{ get; set; }
		public string					DecryptionResult		{ get; set; } = string.Empty;
	}
}
