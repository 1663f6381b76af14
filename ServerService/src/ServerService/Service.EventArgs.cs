using NetLib;

using SharedLib;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerService
{
    /// <summary>
    /// The server has started.
    /// </summary>
    public class StartUpEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The server is shutting down.
    /// </summary>
    public class ShutDownEventArgs : EventArgs
    {
        public ShutDownEventArgs(bool restart, bool crashed)
        {
            Restart = restart;
            Crashed = crashed;
        }

        public bool Restart { get; }

        public bool Crashed { get; }
    }

    /// <summary>
    /// One of the server's listening connections was created or replaced.
    /// </summary>
    public class ConnectionChangedArgs : EventArgs
    {
        public ConnectionChangedArgs(IConnection oldConnection, IConnection newConnection)
        {
            OldConnection = oldConnection;
            NewConnection = newConnection;
        }

        public IConnection OldConnection { get; }

        public IConnection NewConnection { get; }
    }

    /// <summary>
    /// The settings file was written.
    /// </summary>
    public class SettingsChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A licence reservation was made or released.
    /// </summary>
    public class LicenseReservationEventArgs : EventArgs
    {
        public LicenseReservationEventArgs(LicenseReservation reservation, bool released)
        {
            Reservation = reservation;
            Released = released;
        }

        public LicenseReservation Reservation { get; }

        public bool Released { get; }
    }
}

namespace ServerService
{
    /// <summary>
    /// A user was added, changed, deleted or undeleted.
    /// </summary>
    public class UserProfileChangeEventArgs : EventArgs
    {
        public UserProfileChangeEventArgs(int userId, UserChangeType changeType)
        {
            UserId = userId;
            ChangeType = changeType;
        }

        public int UserId { get; }

        public UserChangeType ChangeType { get; }
    }

    /// <summary>
    /// A user change that carries the user.
    /// </summary>
    public class UserProfileEventArgs : UserProfileChangeEventArgs
    {
        public UserProfileEventArgs(int userId, Gizmo.DAL.Entities.UserMember user, UserChangeType changeType) : base(userId, changeType)
        {
            User = user;
        }

        public Gizmo.DAL.Entities.UserMember User { get; }
    }

    /// <summary>
    /// A user was enabled or disabled.
    /// </summary>
    public class UserEnabledChangedEventArgs : UserProfileChangeEventArgs
    {
        public UserEnabledChangedEventArgs(int userId, bool disabled, DateTime? enableDate = null, DateTime? disabledDate = null) : base(userId, UserChangeType.Update)
        {
            Disabled = disabled;
            EnableDate = enableDate;
            DisabledDate = disabledDate;
        }

        public bool Disabled { get; }

        public DateTime? EnableDate { get; }

        public DateTime? DisabledDate { get; }
    }

    /// <summary>
    /// A user was moved to another user group.
    /// </summary>
    public class UserGroupChangedEventArgs : UserProfileChangeEventArgs
    {
        public UserGroupChangedEventArgs(int userId, int oldGroupId, int newGroupId) : base(userId, UserChangeType.Update)
        {
            OldGroupId = oldGroupId;
            NewGroupId = newGroupId;
        }

        public int OldGroupId { get; }

        public int NewGroupId { get; }
    }

    /// <summary>
    /// A user's password was set.
    /// </summary>
    public class UserPasswordChangedEventArgs : UserProfileChangeEventArgs
    {
        public UserPasswordChangedEventArgs(int userId, string password) : base(userId, UserChangeType.Update)
        {
            Password = password;
        }

        public string Password { get; }
    }

    /// <summary>
    /// A user's picture was set or removed.
    /// </summary>
    public class UserPictureChangedEventArgs : UserProfileChangeEventArgs
    {
        public UserPictureChangedEventArgs(int userId, byte[] oldPicture, byte[] newPicture) : base(userId, UserChangeType.Update)
        {
            OldPicture = oldPicture;
            NewPicture = newPicture;
        }

        public byte[] OldPicture { get; }

        public byte[] NewPicture { get; }
    }

    /// <summary>
    /// A user's smart card was set or removed.
    /// </summary>
    public class UserSmartCardChangedEventArgs : UserProfileChangeEventArgs
    {
        public UserSmartCardChangedEventArgs(int userId, string smartCardUID) : base(userId, UserChangeType.Update)
        {
            SmartCardUID = smartCardUID;
        }

        public string SmartCardUID { get; }
    }

    /// <summary>
    /// A user's name was changed.
    /// </summary>
    public class UserRenamedEventArgs : UserProfileChangeEventArgs
    {
        public UserRenamedEventArgs(int userId, string oldUserName, string newUserName) : base(userId, UserChangeType.Update)
        {
            OldUserName = oldUserName;
            NewUserName = newUserName;
        }

        public string OldUserName { get; }

        public string NewUserName { get; }
    }

    /// <summary>
    /// A user's negative balance permission was set (null: as the user group says).
    /// </summary>
    public class UserEnableNegativeBalanceEventArgs : UserProfileChangeEventArgs
    {
        public UserEnableNegativeBalanceEventArgs(int userId, bool? enable) : base(userId, UserChangeType.Update)
        {
            Enable = enable;
        }

        public bool? Enable { get; }
    }

    /// <summary>
    /// A user's billing options were set (null: as the user group says).
    /// </summary>
    public class BillingOptionsChangedEventArgs : UserProfileChangeEventArgs
    {
        public BillingOptionsChangedEventArgs(int userId, BillingOption? billingOptions) : base(userId, UserChangeType.Update)
        {
            BillingOptions = billingOptions;
        }

        public BillingOption? BillingOptions { get; }
    }

    /// <summary>
    /// A user's e-mail address was changed.
    /// </summary>
    public class UserEmailChangedEventArgs : UserProfileChangeEventArgs
    {
        public UserEmailChangedEventArgs(int userId, string oldEmail, string newEmail) : base(userId, UserChangeType.Update)
        {
            OldEmail = oldEmail;
            NewEmail = newEmail;
        }

        public string OldEmail { get; }

        public string NewEmail { get; }
    }

    /// <summary>
    /// An order event sent to the user the order belongs to.
    /// </summary>
    [Serializable]
    public abstract class OrderEventArgsBase : EventArgs
    {
        public abstract int UserId { get; }
    }

    /// <summary>
    /// An order changed its status.
    /// </summary>
    [Serializable]
    public class OrderStatusChangeEventArgs : OrderEventArgsBase
    {
        public OrderStatusChangeEventArgs(int userId, int orderId, OrderStatus newStatus, OrderStatus? oldStatus = null)
        {
            UserId = userId;
            OrderId = orderId;
            NewStatus = newStatus;
            OldStatus = oldStatus;
        }

        public override int UserId { get; }

        public int OrderId { get; }

        public OrderStatus NewStatus { get; }

        public OrderStatus? OldStatus { get; }
    }

    /// <summary>
    /// An invoice was made for an order.
    /// </summary>
    [Serializable]
    public class OrderInvoicedEventArgs : OrderEventArgsBase
    {
        public OrderInvoicedEventArgs(int orderId, int userId, int invoiceId)
        {
            OrderId = orderId;
            UserId = userId;
            InvoiceId = invoiceId;
        }

        public int OrderId { get; }

        public override int UserId { get; }

        public int InvoiceId { get; }
    }

    /// <summary>
    /// A payment was made on an order's invoice.
    /// </summary>
    [Serializable]
    public class OrderInvoicePaymentEventArgs : OrderEventArgsBase
    {
        public OrderInvoicePaymentEventArgs(int orderId, int userId, int invoiceId, int paymentMethodId, decimal amount, decimal invoiceOutstanding)
        {
            OrderId = orderId;
            UserId = userId;
            InvoiceId = invoiceId;
            PaymentMethodId = paymentMethodId;
            Amount = amount;
            InvoiceOutstanding = invoiceOutstanding;
        }

        public int OrderId { get; }

        public override int UserId { get; }

        public int InvoiceId { get; }

        public OrderInvoicePaymentEventArgs(int orderId, int invoiceId, int invoicePaymentId)
        {
            OrderId = orderId;
            InvoiceId = invoiceId;
            InvoicePaymentId = invoicePaymentId;
        }

        public int InvoicePaymentId { get; }

        public int PaymentMethodId { get; }

        public decimal Amount { get; }

        public decimal InvoiceOutstanding { get; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Something happened to a host; Data carries what the event type needs (the host, its properties).
    /// </summary>
    [Serializable]
    public class HostIdEventArgs : EventArgs
    {
        public HostIdEventArgs(int hostId, HostEventType type, object[] data = null)
        {
            HostId = hostId;
            Type = type;
            Data = data;
        }

        public int HostId { get; }

        public HostEventType Type { get; }

        public object[] Data { get; }
    }

    /// <summary>
    /// Properties a host reported changed.
    /// </summary>
    [Serializable]
    public class HostPropertiesChangedEventArgs : EventArgs
    {
        public HostPropertiesChangedEventArgs(int hostId, Dictionary<HostPropertyType, object> properties)
        {
            HostId = hostId;
            Properties = properties;
        }

        public HostPropertiesChangedEventArgs(int hostId, HostPropertyType type, object value)
            : this(hostId, new Dictionary<HostPropertyType, object>() { { type, value } })
        {
        }

        public int HostId { get; }

        public Dictionary<HostPropertyType, object> Properties { get; }
    }

    [Serializable]
    public class UserSessionChangedEventArgs : EventArgs
    {
        public UserSessionChangedEventArgs(int userId, int hostId, int slot, SessionState state, double span)
        {
            UserId = userId;
            HostId = hostId;
            Slot = slot;
            State = state;
            Span = span;
        }

        public int UserId { get; }
        public int HostId { get; }
        public int Slot { get; }
        public SessionState State { get; }
        public double Span { get; }
    }

    /// <summary>
    /// The kind of usage a user's active session is billed by changed.
    /// </summary>
    [Serializable]
    public class UsageSessionChangedEventArgs : EventArgs
    {
        public UsageSessionChangedEventArgs(int userId, Gizmo.UsageType currentUsageType, string timeProduct)
        {
            UserId = userId;
            CurrentUsageType = currentUsageType;
            TimeProduct = timeProduct;
        }

        public int UserId { get; }
        public Gizmo.UsageType CurrentUsageType { get; }
        public string TimeProduct { get; }
    }

    [Serializable]
    public class UserBalanceCloseEventArgs : EventArgs
    {
        public UserBalanceCloseEventArgs(int userId)
        {
            UserId = userId;
        }

        public int UserId { get; }
    }

    [Serializable]
    public class UserBalanceEventArgs : EventArgs
    {
        public UserBalanceEventArgs(int userId, UserBalance balance)
        {
            UserId = userId;
            Balance = balance;
        }

        public int UserId { get; }
        public UserBalance Balance { get; }
    }

    /// <summary>
    /// A reservation changed; its users and hosts.
    /// </summary>
    [Serializable]
    public class ReservationEventArgs : EventArgs
    {
        public ReservationEventArgs(int reservationId, IEnumerable<int> users, IEnumerable<int> hosts)
        {
            ReservationId = reservationId;
            Users = users?.ToList() ?? new List<int>();
            Hosts = hosts?.ToList() ?? new List<int>();
        }

        public int ReservationId { get; }
        public List<int> Users { get; }
        public List<int> Hosts { get; }
    }

    [Serializable]
    public class UserStateChangeEventArgs : EventArgs
    {
        public UserStateChangeEventArgs(int userId, int hostId, LoginState newState, LoginState oldState)
        {
            UserId = userId;
            HostId = hostId;
            NewState = newState;
            OldState = oldState;
        }

        public int UserId { get; }
        public int HostId { get; }
        public LoginState NewState { get; }
        public LoginState OldState { get; }
    }

    /// <summary>
    /// The waiting line of a host group (or all, when null) changed.
    /// </summary>
    [Serializable]
    public class WaitingLineEventArgs : EventArgs
    {
        public WaitingLineEventArgs(int? hostGroupId, IEnumerable<WaitingEntryInfo> entries)
        {
            HostGroupId = hostGroupId;
            Entries = entries?.ToList() ?? new List<WaitingEntryInfo>();
        }

        public int? HostGroupId { get; }
        public List<WaitingEntryInfo> Entries { get; }
    }
}

namespace ServerService
{
    /// <summary>
    /// A member rated an application; sent to the clients with the new average.
    /// </summary>
    [Serializable]
    public class AppRatedEventArgs : EventArgs
    {
        public AppRatedEventArgs(int userId, int appId, int userRating, int averageRating, int ratingsCount)
        {
            UserId = userId;
            AppId = appId;
            UserRating = userRating;
            AverageRating = averageRating;
            RatingsCount = ratingsCount;
        }

        public int UserId { get; }
        public int AppId { get; }
        public int UserRating { get; }
        public int AverageRating { get; }
        public int RatingsCount { get; }
    }

    /// <summary>
    /// An application was used; sent to the clients with the new usage totals.
    /// </summary>
    [Serializable]
    public class AppStatEventArgs : EventArgs
    {
        public AppStatEventArgs(int userId, int appId, int appExeId, decimal globalTotalSpan, int globalTotalUses, decimal appTotalSpan, int appTotalUses, decimal appUserTotalSpan, int appUserTotalUses)
        {
            UserId = userId;
            AppId = appId;
            AppExeId = appExeId;
            GlobalTotalSpan = globalTotalSpan;
            GlobalTotalUses = globalTotalUses;
            AppTotalSpan = appTotalSpan;
            AppTotalUses = appTotalUses;
            AppUserTotalSpan = appUserTotalSpan;
            AppUserTotalUses = appUserTotalUses;
        }

        public int UserId { get; }
        public int AppId { get; }
        public int AppExeId { get; }
        public decimal GlobalTotalSpan { get; }
        public int GlobalTotalUses { get; }
        public decimal AppTotalSpan { get; }
        public int AppTotalUses { get; }
        public decimal AppUserTotalSpan { get; }
        public int AppUserTotalUses { get; }
    }
}
