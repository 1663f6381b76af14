/*
 * Response item holding a count, decimal totals by payment kind and by tax field, correction count
 * and sum, and two type labels as strings.
 */
namespace Gizmo.Web.Api.Kkt.Models.Output
{
	public sealed class GetCountersResponseItem
	{
		public int		Count					{ get; set; }
		public decimal	Sum						{ get; set; }
		public decimal	Cash					{ get; set; }
		public decimal	ElectronicPayment		{ get; set; }
		public decimal	AdvancePayment			{ get; set; }
		public decimal	Credit					{ get; set; }
		public decimal	CashProvision			{ get; set; }
		/// <summary>
		/// Each tax total is an independent decimal; the class keeps no rule tying them to Sum.
		/// </summary>
		public decimal	Tax20					{ get; set; }
		public decimal	Tax10					{ get; set; }
		public decimal	Tax0					{ get; set; }
		public decimal	Tax120					{ get; set; }
		public decimal	Tax110					{ get; set; }
		public decimal	TaxNo					{ get; set; }
		public int		CorrectionsCount		{ get; set; }
		public decimal	CorrectionsSum			{ get; set; }
		public string	CountersType			{ get; set; } = string.Empty;
		public string	ReceiptType				{ get; set; } = string.Empty;
	}
}
