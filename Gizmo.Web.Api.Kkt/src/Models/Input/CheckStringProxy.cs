/*
 * Models one line of a check as a tree of plain classes: the root holds four parts (image, text,
 * barcode, registered item), and the item part nests code, agent and purveyor data objects. The
 * enum-typed fields take their types from the Common.Enums namespace, and no class here validates
 * or derives any value.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

namespace Gizmo.Web.Api.Kkt.Models.Input
{
	/// <summary>
	/// None of the four parts is initialized, so any part that is not assigned stays null.
	/// </summary>
	public sealed class  CheckString
	{
		public CheckStringPrintImage			PrintImage			{ get; set; }
		public CheckStringPrintText				PrintText			{ get; set; }
		public CheckStringBarcode				BarCode				{ get; set; }
		public CheckStringRegister				Register			{ get; set; }
	}

	public sealed class CheckStringPrintImage
	{
		public string							Image					{ get; set; } = string.Empty;
	}

	public sealed class CheckStringPrintText
	{
		/// <summary>
		/// Font and Intensity take the zero value of their enums when unset.
		/// </summary>
		public TextFontType						Font					{ get; set; }
		public TextIntensityType				Intensity				{ get; set; }
		public string							Text					{ get; set; } = string.Empty;
	}

	public sealed class CheckStringBarcode
	{
		public BarcodeType						BarcodeType				{ get; set; }
		public string							Barcode					{ get; set; } = string.Empty;
	}

	public sealed class CheckStringRegister
	{
		/// <summary>
		/// The three nested data objects have no initializer and stay null unless assigned; the
		/// strings further down start empty instead.
		/// </summary>
		public CheckStringRegisterGoodCodeData	GoodCodeData			{ get; set; }
		public CheckStringRegisterAgentData		AgentData				{ get; set; }
		public CheckStringRegisterPurveyorData	PurveyorData			{ get; set; }
		/// <summary>
		/// Quantity, Price and Amount are stored independently; nothing here computes one from the
		/// others.
		/// </summary>
		public decimal							Quantity				{ get; set; }
		public decimal							Price					{ get; set; }
		public decimal							Amount					{ get; set; }
		public int								Department				{ get; set; }
		public VatRateType						Tax						{ get; set; }
		public PaymentMethodType				SignMethodCalculation	{ get; set; }
		public CalculationItemType				SignCalculationObject	{ get; set; }
		public int								MeasureOfQuantity		{ get; set; }
		/// <summary>
		/// These nullable members can be left null, unlike the plain numeric fields above, which
		/// default to zero.
		/// </summary>
		public int?								PackageQuantity			{ get; set; }
		public decimal?							ExciseAmount			{ get; set; }
		public ServiceProviderType?				AgentSign				{ get; set; }
		/// <summary>
		/// No initializer, so it is null until set, unlike Name and the other strings that start
		/// empty.
		/// </summary>
		public string							AdditionalAttribute		{ get; set; }
		public string							Name					{ get; set; } = string.Empty;
		public string							CountryOfOrigin			{ get; set; } = string.Empty;
		public string							CustomsDeclaration		{ get; set; } = string.Empty;
	}

	public sealed class CheckStringRegisterGoodCodeData
	{
		public string							BarCode					{ get; set; } = string.Empty;
		/// <summary>
		/// Both flags start true, so a new instance has them enabled unless they are cleared.
		/// </summary>
		public bool								ContainsSerialNumber	{ get; set; } = true;
		public bool								AcceptOnBad				{ get; set; } = true;
	}

	public sealed class CheckStringRegisterAgentData
	{
		public string							PayingAgentOperation	{ get; set; } = string.Empty;
		public string							PayingAgentPhone		{ get; set; } = string.Empty;
		public string							ReceivePaymentsOperatorPhone{ get; set; } = string.Empty;
		public string							MoneyTransferOperatorPhone	{ get; set; } = string.Empty;
		public string							MoneyTransferOperatorName	{ get; set; } = string.Empty;
		public string							MoneyTransferOperatorAddress{ get; set; } = string.Empty;
		public string							MoneyTransferOperatorVatIn	{ get; set; } = string.Empty;
	}

	public sealed class CheckStringRegisterPurveyorData
	{
		public string							PurveyorPhone			{ get; set; } = string.Empty;
		public string							PurveyorName			{ get; set; } = string.Empty;
		public string							PurveyorVatIn			{ get; set; } = string.Empty;
	}
}
