namespace SharedLib
{
    using System;

    /// <summary>
    /// How a user group or session is billed.
    /// </summary>
    [Flags]
    public enum BillingOption
    {
        None = 0,
        Time = 1,
        FixedTime = 2,
        Free = 4,
        Deposit = 8,
        Package = 16,
        CheckFirst = 32,
        CreditFirst = 64,
        NetworkAccess = 128,
        TimeOffers = 256,
        BillRate = 512,
        DisableTimeOffer = 1024,
        DisableFixedTime = 2048,
        DisableDeposit = 4096,
        TimeFixed = FixedTime,
    }

    /// <summary>
    /// Options of a billing rate.
    /// </summary>
    [Flags]
    public enum BillRateOptionType
    {
        None = 0,
        Steps = 1,
        Period = 2,
        PerMinute = 4,
        BillingCycle = 8,
        DontAllowInitialValues = 16,
        SuppressStartAndMinimumFees = 32,
        Step = Steps,
        IsStepBased = Steps,
        StepBased = Steps,
    }

    /// <summary>
    /// What a billing rate step does when its time is used up.
    /// </summary>
    public enum BillRateStepAction
    {
        Repeat,
        Loop,
        Back,
        TransferToNextStep,
        Charge,
    }

    /// <summary>
    /// Action of a billing rate step.
    /// </summary>
    public enum BillingRateStepAction
    {
        Extend,
        ChangeRate,
    }

    /// <summary>
    /// Options of a credit limit.
    /// </summary>
    [Flags]
    public enum CreditLimitOptionType
    {
        None = 0,
        BillingProfile = 1,
        InfiniteCredit = 2,
        AllowMultipleCredit = 4,
        OpenBalance = 8,
        PrePaidTime = 16,
        BillAfter = 32,
        BillAfterAlwaysAvailable = 64,
        AllInvoices = 128,
        Sales = 256,
        BasedOnCreditLimit = 512,
        BasedOnDepositBalance = 1024,
        IsLimitedWithCreditForSales = 2048,
        IsLimitedWithCreditCarriedForwardForSales = 4096,
        IsLimitedWithCreditForTimeUsage = 8192,
        IsLimitedWithCreditCarriedForwardForTimeUsage = 16384,
        EnableFixedAmount = 32768,
        ByBillingCycle = 65536,
        SubtractUserSalesCredit = 131072,
        IgnoreWhenNoNegativeSeconds = 262144,
        IgnoreWhenNoCreditUse = 524288,
        IgnoreCreditLimit = 1048576,
        Unlimited = InfiniteCredit,
        NoLimit = InfiniteCredit,
    }

    /// <summary>
    /// Kind of credit.
    /// </summary>
    public enum CreditType
    {
        Current,
        CarriedForward,
        NotLimited,
    }

    /// <summary>
    /// Kind of a usage charge.
    /// </summary>
    public enum ChargeType
    {
        Bill,
        TimeFixed,
        BillTimeFixed,
    }

    /// <summary>
    /// When automatic billing is disabled.
    /// </summary>
    public enum AutoBillDisableOption
    {
        None,
        Balance,
    }

    /// <summary>
    /// Source of a user time level.
    /// </summary>
    public enum UserTimeLevelType
    {
        Bill,
        FixedUse,
        Product,
    }

    /// <summary>
    /// Kind of product time a user holds.
    /// </summary>
    public enum UserProductTimeType
    {
        Prepaid,
        Postpaid,
        Product,
        ProductTimeFixed,
        Fixed,
    }

    /// <summary>
    /// How points are awarded for time.
    /// </summary>
    public enum TimePointAwardOptionType
    {
        None,
        Money,
        TemplateDriven,
    }

    /// <summary>
    /// Kind of a deposit transaction.
    /// </summary>
    public enum DepositTransactionType
    {
        Deposit,
        Withdrawal,
        DepositPayment,
        Refund,
        GuaranteeIn,
        GuaranteeOut,
        AdjustIn,
        AdjustOut,
        IncomeByCard,
        // The balance code's names of the same four movements.
        In = Deposit,
        Out = Withdrawal,
        Credit = DepositPayment,
        Received = Deposit,
        Paid = DepositPayment,
        Payout = Withdrawal,
        Repaid = Refund,
        Withdraw = Withdrawal,
        Withdrawl = Withdrawal,
        DepositWithdrawal = Withdrawal,
        REFUND = Refund,
    }

    /// <summary>
    /// Kind of a loyalty points transaction.
    /// </summary>
    public enum LoyalityPointsTransactionType
    {
        AddForPurchase,
        AddManual,
        Adjust,
        RemoveForUsage,
        Refund,
        Gift,
        INVOICE_VOID,
        REFUND,
        AwardPurchase = AddForPurchase,
        Awarded = AddForPurchase,
        Redeemed = RemoveForUsage,
        Debit = RemoveForUsage,
        Loaded = AddManual,
    }

    /// <summary>
    /// Kind of a cash register transaction.
    /// </summary>
    public enum RegisterTransactionType
    {
        PayIn,
        PayOut,
        Deposit = PayIn,
        Income = PayIn,
        PaidIn = PayIn,
        Withdrawal = PayOut,
    }

    /// <summary>
    /// Kind of a fiscal receipt.
    /// </summary>
    public enum FiscalReceiptType
    {
        Sale = InvoiceSale,
        Return = InvoiceReturn,
        InvoiceSale = 2,
        InvoiceReturn,
        DepositSale,
        DepositReturn,
        DepositReturnPartial,
        RegisterTransactionIncome,
        RegisterTransactionExpense,
        DepositIncome = DepositSale,
        DepositRefund = DepositReturn,
        DepositWithdrawal = DepositReturnPartial,
        Void = DepositWithdrawal,
        OnACCOUNT = InvoiceSale,
        Deposit = DepositSale,
        CashIn = RegisterTransactionIncome,
        CashOut = RegisterTransactionExpense,
        SalesReceipt = InvoiceSale,
        Refund = DepositRefund,
        VOID = InvoiceReturn,
    }

    /// <summary>
    /// Options of a payment method.
    /// </summary>
    [Flags]
    public enum PaymentMethodOptionType
    {
        None = 0,
        IsReceiptEnabled = 1,
        CreateFiscalReceipt = 2,
        CustomCreditCardClientForm = 4,
        UseCustomCreditCard = 8,
        IsCashPayment = 16,
        NonNumerar = 32,
    }

    /// <summary>
    /// Options of a product purchase.
    /// </summary>
    [Flags]
    public enum PurchaseOptionType
    {
        None = 0,
        CashOnly = 1,
    }

    /// <summary>
    /// Payment state of an invoice.
    /// </summary>
    public enum InvoiceStatus
    {
        Outstanding,
        PartialyPaid,
        Paid,
        OUTSTANDING = Outstanding,
        Unpaid = Outstanding,
        PARTIAL = PartialyPaid,
        Closed = Paid,
        CLOSED = Paid,
    }

    /// <summary>
    /// Invoice filter options.
    /// </summary>
    [Flags]
    public enum InvoiceOptionType
    {
        Active = 1,
        NotVoided = 2,
        Closed = 4,
    }

    /// <summary>
    /// Refund state of an invoice.
    /// </summary>
    public enum RefundStatus
    {
        NotRefunded,
        PARTIALLY_REFUNDED,
        Completely,
        REFUNDED = Completely,
    }

    /// <summary>
    /// State of an online payment intent.
    /// </summary>
    public enum PaymentIntentState
    {
        New,
        Completed,
        Failed,
        Created = New,
    }

    /// <summary>
    /// Purpose of an online payment intent.
    /// </summary>
    public enum PaymentIntentType
    {
        Deposit,
    }
}
