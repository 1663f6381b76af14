namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Code of an exception the web API turns into a 400 response (see <see cref="ExceptionFilterCodeAttribute"/>).
    /// </summary>
    public enum ExceptionCode
    {
        /// <summary>
        /// None is the zero value, so an unset code reads as None. Members are numbered by
        /// position, so inserting one shifts every later number wherever codes travel as numbers.
        /// </summary>
        None,
        HttpBadRequest,
        HttpResponseException,
        InvalidPropertyException,
        AccessDeniedException,
        EntityInUseException,
        EntityAlreadyReferencedException,
        EntityNotReferencedException,
        DeviceAssignedToHostException,
        AssetException,
        AssistanceRequestException,
        BillingProfileException,
        DepositException,
        FiscalPrinterException,
        HostReservationException,
        InvoiceException,
        InvoicePaymentExcpetion,
        OrderStatusException,
        PaymentException,
        PaymentRequestException,
        PointTransactionException,
        ProductException,
        ProviderException,
        ShiftException,
        StockException,
        UserGroupException,
        WaitingLineException,
    }
}
