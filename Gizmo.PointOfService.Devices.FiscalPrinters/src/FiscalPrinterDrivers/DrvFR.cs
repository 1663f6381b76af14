/*
 * Holds the state of a fiscal printer driver as a flat set of properties: connection settings,
 * receipt line and payment values, table row and field addresses with their values, fiscal tag
 * data, and a result code with its description. Each property has a public getter and an internal
 * setter, but because the class itself is internal, both reading and assigning are limited to its
 * own assembly. No property holds logic, so values stay as last assigned until overwritten.
 */
using System;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    /// <summary>
    /// https://fs.atol.ru/ofd/dtm_protocol/all
    /// </summary>
    internal partial class DrvFR
    {
        /// <summary>
        /// The constructor sets nothing, so a new instance starts with every Boolean false, every
        /// Int32 and Decimal zero, every String null, and DocumentNumber null.
        /// </summary>
        public DrvFR()
        {

        }

        /// <summary>
        /// Starts false and changes only through the internal setter.
        /// </summary>
        public Boolean Connected { get; internal set; } 

        #region ProtocolUSB

        public Int32 ProtocolType { get; internal set; } 

        #endregion

        #region Configuration

        public Int32 Password { get; internal set; }
        public Int32 ConnectionType { get; internal set; } 
        public Int32 ComNumber { get; internal set; } 
        public Int32 BaudRate { get; internal set; } 
        public Int32 Timeout { get; internal set; } 
        public Int32 TCPConnectionTimeout { get; internal set; } 
        public String ComputerName { get; internal set; } 
        public Int32 TCPPort { get; internal set; } 
        public String IPAddress { get; internal set; } 
        public Boolean UseIPAddress { get; internal set; } 
        /// <summary>
        /// Unlike the other counters, this one is nullable, so a new instance holds null rather
        /// than zero here.
        /// </summary>
        public Int32? DocumentNumber { get; internal set; } 
        public Decimal Summ1 { get; internal set; } 
        public Int32 ECRMode { get; internal set; } 
        public Int32 SessionNumber { get; internal set; } 

#endregion

        #region FR130Fptr

        public Int32 CheckType { get; internal set; } 
        public Int32 TaxType { get; internal set; } 
        public String CustomerEmail { get; internal set; } 
        public Int32 Quantity { get; internal set; } 
        public Decimal Price { get; internal set; } 
        public String StringForPrinting { get; internal set; } 
        public Int32 Tax1 { get; internal set; } 
        public Int32 PaymentItemSign { get; internal set; } 
        public Int32 PaymentTypeSign { get; internal set; } 
        public Int32 MeasureUnit { get; internal set; } 
        public Decimal DiscountValue { get; internal set; } 
        public Decimal Summ14 { get; internal set; } 
        public Decimal Summ2 { get; internal set; } 
        public String FiscalSignAsString { get; internal set; } 
        public Int32 CorrectionType { get; internal set; } 
        public Int32 CalculationSign { get; internal set; } 
        public Int32 RegisterNumber { get; internal set; } 
        public Decimal ContentsOfCashRegister { get; internal set; } 
        public Int32 ECRAdvancedMode { get; internal set; } 
        public Decimal Summ3 { get; internal set; } 
        public Decimal Summ4 { get; internal set; } 
        /// <summary>
        /// TableNumber, RowNumber and FieldNumber together address one table field, while its value
        /// is kept either as a string below or as an integer further down.
        /// </summary>
        public Int32 TableNumber { get; internal set; } 
        public Int32 RowNumber { get; internal set; } 
        public Int32 FieldNumber { get; internal set; } 
        public String ValueOfFieldString { get; internal set; } 
        public Int32 TagNumber { get; internal set; } 
        public Int32 TagType { get; internal set; } 
        public String TagValueStr { get; internal set; } 
        /// <summary>
        /// ResultCode and ResultCodeDescription start as zero and null, and keep whatever was last
        /// assigned to them.
        /// </summary>
        public Int32 ResultCode { get; internal set; } 
        public String ResultCodeDescription { get; internal set; } 
        public Boolean FieldType { get; internal set; } 
        public Int32 ValueOfFieldInteger { get; internal set; } 
        public String BarCode { get; internal set; } 
        public Int32 ItemStatus { get; internal set; } 
        public Int32 CheckItemMode { get; internal set; } 
        public Int32 ItemSaleServerAllowed { get; internal set; }

#endregion
    }
}
