namespace SharedLib
{
    using System;

    /// <summary>
    /// State of a product order.
    /// </summary>
    public enum OrderStatus
    {
        /// <summary>
        /// OnHold is 0, so default(OrderStatus) is OnHold.
        /// </summary>
        OnHold,
        Accepted,
        Completed,
        Canceled,
        Invoiced,
        OnGoing,
        Delivered,
        Injected,
        DELETED,
        /// <summary>
        /// Aliases come after the last positional member so they do not shift it. A positional
        /// member added after ORDER_DELIVERED (6) would become 7 and collide with Injected.
        /// </summary>
        Initial = OnHold,
        ORDER_NOT_PROCESSED = OnHold,
        /// <summary>
        /// Cancelled, CANCELED and ORDER_CANCELED are all 3. A switch may hold only one of them,
        /// and ToString may print any of the names.
        /// </summary>
        Cancelled = Canceled,
        CANCELED = Canceled,
        ORDER_CANCELED = Canceled,
        DELIVERED = Delivered,
        ORDER_DELIVERED = Delivered,
    }

    /// <summary>
    /// How an order line is paid.
    /// </summary>
    public enum OrderLinePayType
    {
        /// <summary>
        /// Cash 0, Points 1, Mixed 2. Every alias below maps onto one of these three values.
        /// </summary>
        Cash,
        Points,
        Mixed,
        Money = Cash,
        Inventory = Cash,
        Currency = Cash,
        LoyaltyPoints = Points,
        CashPoints = Mixed,
        PointsCash = Mixed,
        Hybrid = Mixed,
    }

    /// <summary>
    /// Where an order was placed.
    /// </summary>
    public enum OrderSource
    {
        Client,
        POS,
        WebClient,
        /// <summary>
        /// Pos and POS are both 1. Only their case differs, so a case-insensitive parse of either
        /// gives the same value.
        /// </summary>
        Pos = POS,
    }

    /// <summary>
    /// Ordering options of a product.
    /// </summary>
    [Flags]
    public enum OrderOptionType
    {
        /// <summary>
        /// Each option is a separate bit and can be combined. For example, AgeRestricted |
        /// IsService is 12.
        /// </summary>
        None = 0,
        DisableClient = 1,
        RestrictGuestSale = 2,
        AgeRestricted = 4,
        IsService = 8,
        NotSale = 16,
        NotVisable = 32,
        Disabled = 64,
        Archived = 128,
        OrderFromPayment = 256,
        OrderFromPriceList = 512,
        DenyForOperatorGuest = 1024,
        MARKED_PRODUCT = 2048,
        /// <summary>
        /// DisallowGuests, NonGuest and MembersOnly are all bit 2. Setting any of them sets the
        /// others.
        /// </summary>
        DisallowGuests = RestrictGuestSale,
        NonGuest = RestrictGuestSale,
        MembersOnly = RestrictGuestSale,
        Service = IsService,
    }

    /// <summary>
    /// Kind of a product.
    /// </summary>
    [Flags]
    public enum ProductType
    {
        /// <summary>
        /// No member is 0, so default(ProductType) matches no named kind.
        /// </summary>
        Product = 1,
        Time = 2,
        Bundle = 4,
        Rent = 8,
        /// <summary>
        /// Item, Normal and PRODUCT are 1. Timing and TIME are 2. Package and BUNDLE are 4.
        /// </summary>
        Item = Product,
        Normal = Product,
        PRODUCT = Product,
        Timing = Time,
        TIME = Time,
        Package = Bundle,
        BUNDLE = Bundle,
    }

    /// <summary>
    /// Product kinds filter.
    /// </summary>
    public enum ProductTypes
    {
        None,
    }

    /// <summary>
    /// Kind of an invoice or order line.
    /// </summary>
    public enum LineType
    {
        /// <summary>
        /// Product 0, Time 1, TimeFixed 2, Session 3. Active is another name for Session, not a
        /// separate state.
        /// </summary>
        Product,
        Time,
        TimeFixed,
        Session,
        ProductLine = Product,
        TimeLine = Time,
        TimeProduct = Time,
        FixedTimeLine = TimeFixed,
        Fixed = TimeFixed,
        TimeFixedProduct = TimeFixed,
        SessionProduct = Session,
        Active = Session,
    }

    /// <summary>
    /// Stock options of a product.
    /// </summary>
    [Flags]
    public enum StockOptionType
    {
        None = 0,
        Enabled = 1,
        DisallowSaleIfOutOfStock = 2,
        StockAlert = 4,
        TargetDifferentProduct = 8,
        PrepaidBalanceRequired = 16,
        Virtual = 32,
        DecreaseStock = 64,
        IncreaseStockProduct = 128,
        OverflowStock = 256,
        IsStockedBySubproduct = 512,
        /// <summary>
        /// UnlimitedStock is the same bit as Enabled (1). Testing for unlimited stock also matches
        /// any stock-enabled product.
        /// </summary>
        UnlimitedStock = Enabled,
        /// <summary>
        /// Localised is 2048. Bit 1024 has no name in this type.
        /// </summary>
        Localised = 2048,
        Enable = Enabled,
        EnableStock = Enabled,
        StockEnabled = Enabled,
        IsStock = Enabled,
        Tracked = Enabled,
        StockControlled = Enabled,
        AmountControl = Enabled,
        /// <summary>
        /// DontSellIfZeroInStock and DisableOutOfStockProductOrdering are bit 2. DecreaseOnOrder
        /// and DecreaseOnStockOperation are both bit 64.
        /// </summary>
        DontSellIfZeroInStock = DisallowSaleIfOutOfStock,
        DisableOutOfStockProductOrdering = DisallowSaleIfOutOfStock,
        StockTargetDifferentProduct = TargetDifferentProduct,
        UseStockTransactionsOfAnotherProduct = TargetDifferentProduct,
        VirtualStockUsageSet = Virtual,
        DecreaseOnOrder = DecreaseStock,
        DecreaseOnStockOperation = DecreaseStock,
    }

    /// <summary>
    /// Stock options of a bundle.
    /// </summary>
    [Flags]
    public enum BundleStockOptionType
    {
        None = 0,
        /// <summary>
        /// SelfStock and DeductFromBundle are separate bits (1 and 8), so both can be set together.
        /// </summary>
        SelfStock = 1,
        NoStockCalculation = 2,
        BundledEnabledStockOverflow = 4,
        DeductFromBundle = 8,
        BundleSelfStock = SelfStock,
        StockBundleSelf = SelfStock,
        UseBundleProductsStock = DeductFromBundle,
    }

    /// <summary>
    /// Kind of a stock transaction.
    /// </summary>
    public enum StockTransactionType
    {
        Add,
        Remove,
        Set,
        Sale,
        Return,
        TransferIn,
        TransferOut,
        Write,
        StockTakingExcess,
        /// <summary>
        /// StockTakingAppending is pinned to Set (2). Because it has an explicit value, it does not
        /// continue the numbering after StockTakingExcess (8).
        /// </summary>
        StockTakingAppending = Set,
        ADD = Add,
        Adding = Add,
        In = Add,
        REMOVE = Remove,
        Removing = Remove,
        Out = Remove,
        SET = Set,
        SetManually = Set,
        Manual = Set,
        /// <summary>
        /// Inventory is Set (2). Order, Selling and DirectSale are Sale (3). In and Out are Add (0)
        /// and Remove (1).
        /// </summary>
        Inventory = Set,
        Selling = Sale,
        DirectSale = Sale,
        Order = Sale,
        RETURN = Return,
        Returning = Return,
    }

    /// <summary>
    /// Availability period options.
    /// </summary>
    [Flags]
    public enum PeriodOptionType
    {
        /// <summary>
        /// Nothing is None (0). Testing a zero flag with HasFlag is always true.
        /// </summary>
        None = 0,
        DateRange = 1,
        TimeRange = 2,
        UsePeriod = 4,
        EndDate = 8,
        AddCurrentBalanceAfterPeriod = 16,
        RepeatsWeekly = 32,
        RepeatsOnce = 64,
        Nothing = None,
        Date = DateRange,
        DateCheck = DateRange,
        PurchaseAtDates = DateRange,
        TimeCheck = TimeRange,
        DayTime = TimeRange,
        EnableDayTimePeriod = TimeRange,
        PurchaseAtTimesOfDay = TimeRange,
        EnableUsePeriod = UsePeriod,
        UsePeriodEnd = EndDate,
        ExpireAfterEndDate = EndDate,
    }

    /// <summary>
    /// Expiration options of product time.
    /// </summary>
    [Flags]
    public enum ProductTimeExpirationOptionType
    {
        /// <summary>
        /// Each option is a separate bit. For example, ExpireAfterTime | ExpireAtLogout is 5.
        /// </summary>
        None = 0,
        ExpireAfterTime = 1,
        ExpireAtDayTime = 2,
        ExpireAtLogout = 4,
        UsedOnlyOnASingleSession = 8,
        Enable = 16,
        Absolute = 32,
        AtDayTimeDifference = 64,
        CounterStart = 128,
        Time = 256,
        Immediately = 512,
        ExpiresAfter = ExpireAfterTime,
        ExpireAfter = ExpireAfterTime,
        After = ExpireAfterTime,
        ExpiresAtADayTime = ExpireAtDayTime,
        ExpiresAt = ExpireAtDayTime,
        AtTime = ExpireAtDayTime,
        FixedDayTime = ExpireAtDayTime,
        Logout = ExpireAtLogout,
        AtLogout = ExpireAtLogout,
        /// <summary>
        /// Offline, Logout and AtLogout are all ExpireAtLogout (4).
        /// </summary>
        Offline = ExpireAtLogout,
    }

    /// <summary>
    /// Point from which product time expires.
    /// </summary>
    [Flags]
    public enum ExpireFromOptionType
    {
        /// <summary>
        /// None is 0, so an unset value names no starting point.
        /// </summary>
        None = 0,
        Purchase = 1,
        FirstUse = 2,
        FirstUseTypeOfProduct = 4,
        Activation = 8,
        BuyDate = Purchase,
        PurchaseDate = Purchase,
        InvoiceCreated = Purchase,
        CreatedDate = Purchase,
        FromCreatedTime = Purchase,
        FirstUsage = FirstUse,
        FirstUsageDate = FirstUse,
        FirstTimeUse = FirstUse,
        UsageStart = FirstUse,
        FromFirstUsage = FirstUse,
        /// <summary>
        /// Login and ProductUseStarted are FirstUse (2), not separate starting points.
        /// </summary>
        Login = FirstUse,
        ProductUseStarted = FirstUse,
    }

    /// <summary>
    /// Unit of an expiration time.
    /// </summary>
    public enum ExpireAfterType
    {
        /// <summary>
        /// Minutes is 0, so an unset unit reads as minutes. Minut, Hour and Day are the same three
        /// values.
        /// </summary>
        Minutes,
        Hours,
        Days,
        Minut = Minutes,
        Hour = Hours,
        Day = Days,
    }
}
