namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// FFD tags sent to a fiscal printer.
    /// </summary>
    public enum FiscalPrinterTags
    {
        FFDCashierName = 1021,
        FFDCashierINN = 1203,
        FFDStringForPrinting = 1192,
        ReceiptAttribute = 1192,
        BankAgentOperation = 1044,
        SubAgentServicesOperation = 1044,
        PaymentSubjectCommodityCode = 1162,
        PaymentItem = 1212,
        PaymentType = 1214,
        BankAgentPaymentType = 1222,
        PaymentSubjectProperties = 1223,
        PaymentSubjectDepositOperatorINN = 1224,
        PaymentSubjectDepositOperatorName = 1225,
        ManufacturerINN = 1226,
        CountryCode = 1230,
        ImporterINN = 1231,
        CorrectionBaseNumber = 1179,
    }
}
