using Gizmo;

using SharedLib;

using System;
using System.Collections.Generic;

namespace ServerService
{
    /// <summary>
    /// A cash register shift as the manager lists it.
    /// </summary>
    [Serializable]
    public class ShiftInfo
    {
        public int ShiftId { get; set; }
        public bool IsActive { get; set; }
        public bool IsEnding { get; set; }
        public bool IsConnected { get; set; }
        public int OperatorId { get; set; }
        public string Operator { get; set; }
        public int? RegisterId { get; set; }
        public int RegisterNumber { get; set; }
        public string RegisterName { get; set; }
        public DateTime ShiftStart { get; set; }
        public decimal StartCash { get; set; }
        public int? EndedById { get; set; }
        public string EndedBy { get; set; }
        public int? CreatedById { get; set; }
        public string CreatedBy { get; set; }
    }

    /// <summary>
    /// One login of a user at a host.
    /// </summary>
    [Serializable]
    public class UserLoginSessionInfo
    {
        public int Id { get; set; }
        public DateTime CreatedTime { get; set; }
        public int UserSessionId { get; set; }
        public DateTime UserSessionCreatedTime { get; set; }
        public DateTime? UserSessionEndTime { get; set; }
        public decimal UserSessionEndBalance { get; set; }
        public decimal? UserSessionChargesTotal { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int? UserGroupId { get; set; }
        public int? CreatedById { get; set; }
        public string CreatedByName { get; set; }
        public int? CreatedByUserGroupId { get; set; }
        public int? Slot { get; set; }
        public int HostId { get; set; }
        public string HostName { get; set; }
        public DateTime Start { get; set; }
        public int? ShiftId { get; set; }
        public TimeSpan? Duration { get; set; }
        public int SessionId { get; set; }
        public DateTime LoginTime { get; set; }
        public int? LoggedInById { get; set; }
        public DateTime? LogoutTime { get; set; }
        public int? LoggedOutById { get; set; }
        public int? MoveHostId { get; set; }
    }

    /// <summary>
    /// A reservation with its users and hosts.
    /// </summary>
    [Serializable]
    public class ReservationInfo
    {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
        public string Note { get; set; }
        public int? Duration { get; set; }
        public DateTime? Date { get; set; }
        public string Pin { get; set; }
        public ReservationStatus Status { get; set; }
        public List<ReservationUserInfo> Users { get; set; } = new List<ReservationUserInfo>();
        public List<ReservationHostInfo> Hosts { get; set; } = new List<ReservationHostInfo>();
    }

    [Serializable]
    public class ReservationUserInfo
    {
        public int UserId { get; set; }
    }

    [Serializable]
    public class ReservationHostInfo
    {
        public int HostId { get; set; }
        public int PreferedUserId { get; set; }
    }

    /// <summary>
    /// Which reservations to list: by id, user, status and time span, one page of them.
    /// </summary>
    [Serializable]
    public class ReservationFilter
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public ReservationStatus? Status { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }
    }

    /// <summary>
    /// An installer or module file the server hands out.
    /// </summary>
    [Serializable]
    public class ModuleInfo
    {
        public string FullPath { get; set; }
        public Version Version { get; set; }
    }

    /// <summary>
    /// The active usage session of a user.
    /// </summary>
    [Serializable]
    public class UsageSessionInfo
    {
        public int UsageSessionId { get; set; }
        public int UserId { get; set; }
        public UsageType CurrentUsageType { get; set; }
        public string TimePorduct { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// A user waiting in a host group's line, with the shortest wait the group's hosts give.
    /// </summary>
    [Serializable]
    public class WaitingEntryInfo
    {
        public WaitingEntryInfo()
        {
        }

        internal WaitingEntryInfo(Gizmo.DAL.Entities.HostGroupWaitingLineEntry entry, IEnumerable<Gizmo.Server.Models.HostWaitTime> hosts, WaitingLineTimeoutOption timeOutOptions)
        {
            Id = entry.Id;
            UserId = entry.UserId;
            HostGroupId = entry.HostGroupId;
            Position = entry.Position;
            IsManualPosition = entry.IsManualPosition;
            State = entry.State;
            TimeOutOptions = timeOutOptions;

            double? shortest = null;
            foreach (var host in hosts ?? Array.Empty<Gizmo.Server.Models.HostWaitTime>())
            {
                if (host.MaxWaitTime.HasValue && (shortest == null || host.MaxWaitTime.Value < shortest.Value))
                    shortest = host.MaxWaitTime.Value;
            }
            EstimatedWaitTime = shortest;
        }

        public int Id { get; set; }
        public int UserId { get; set; }
        public int? HostGroupId { get; set; }
        public int Position { get; set; }
        public bool IsManualPosition { get; set; }
        public WaitingLineState State { get; set; }
        public WaitingLineTimeoutOption TimeOutOptions { get; set; }

        /// <summary>
        /// Minutes until a host of the group frees up; null when unknown.
        /// </summary>
        public double? EstimatedWaitTime { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Time a user bought (a time product of an invoice line) and how much of it is used.
    /// </summary>
    [Serializable]
    public class UserProductTime
    {
        public UserProductTimeType Type { get; set; }
        public int InvoiceLineId { get; set; }
        public int InvoiceId { get; set; }
        public string ProductName { get; set; }
        public bool IsPaid { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsDepleted { get; set; }
        public bool IsVoided { get; set; }
        public DateTime PurchaseDate { get; set; }
        public double TotalSeconds { get; set; }
        public double UsedSeconds { get; set; }
        public bool IsExpired { get; set; }
        public bool ExpiresAtLogout { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// Whether a fiscal receipt was printed; stored with the invoice or deposit it belongs to.
    /// </summary>
    public enum FiscalReceiptPrintStatus
    {
        Skipped,
        Printed
    }
}

namespace ServerService
{
    /// <summary>
    /// Outcome of reserving a guest account, with the guest's id when one was made.
    /// </summary>
    [Serializable]
    public class GuestReserveResult
    {
        public GuestReserveResult(Gizmo.Web.Api.Models.UserReserveResult result)
        {
            Result = result;
        }

        public GuestReserveResult(int userId, Gizmo.Web.Api.Models.UserReserveResult result) : this(result)
        {
            UserId = userId;
        }

        public int? UserId { get; }

        public Gizmo.Web.Api.Models.UserReserveResult Result { get; }

        public bool IsNewGuest { get; set; }

        public Gizmo.DAL.Entities.User Entity { get; set; }
    }

    /// <summary>
    /// An open user session and the span it had when it was last activated.
    /// </summary>
    [Serializable]
    public class OpenSessionInfo
    {
        public int SessionId { get; set; }
        public int UserId { get; set; }
        public int HostId { get; set; }
        public SessionState State { get; set; }
        public int Slot { get; set; }
        public double Span { get; set; }
        public double LastActivation { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// A new member as the v1 web API takes it.
    /// </summary>
    public class UserAddParameters
    {
        public string Username { get; set; }
        public int UserGroupId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PostCode { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public Sex Sex { get; set; }
        public string Identification { get; set; }
    }

    /// <summary>
    /// Changes to a member as the v1 web API takes them; unset values keep the stored ones.
    /// </summary>
    public class UserUpdateParameters
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public int? UserGroupId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PostCode { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public Sex Sex { get; set; }
        public string Identification { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// A deposit transaction with the balance before and after it.
    /// </summary>
    [Serializable]
    public class DepositTransactionInfo
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public decimal Amount { get; set; }
        public decimal CurrentBalance { get; set; }
        public int CurrentTransactionId { get; set; }
        public DateTime CurrentTransactionDate { get; set; }
        public DepositTransactionType CurrentTransactionType { get; set; }
        public int? CreatedById { get; set; }
        public string CreatedByUsername { get; set; }
        public int? PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public int? RegisterId { get; set; }
        public string RegisterName { get; set; }
        public decimal PreviousBalance { get; set; }
        public int? PreviousTransactionId { get; set; }
        public DateTime? PreviousTransactionDate { get; set; }
        public DepositTransactionType? PreviousTransactionType { get; set; }
        public bool IsVoided { get; set; }
        public DateTime? VoidedDate { get; set; }
        public int? DepositPaymentId { get; set; }
        public bool IsVoid { get; set; }
    }

    /// <summary>
    /// Which deposit transactions to list: by user, operator, register, type and time span, one page of them.
    /// </summary>
    [Serializable]
    public class DepositTransactionInfoFilter
    {
        public int? UserId { get; set; }
        public int? CreatedById { get; set; }
        public int? RegisterId { get; set; }
        public DepositTransactionType? Type { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// A cash register transaction (pay in, pay out) as the manager lists it.
    /// </summary>
    [Serializable]
    public class RegisterTransactionInfo
    {
        public int Id { get; set; }
        public decimal Amount { get; set; }
        public RegisterTransactionType Type { get; set; }
        public string Note { get; set; }
        public DateTime? CreatedTime { get; set; }
        public int RegisterId { get; set; }
        public string RegisterName { get; set; }
        public int? CreatedById { get; set; }
        public string CreatedByUsername { get; set; }
        public int? ShiftId { get; set; }
    }

    /// <summary>
    /// Which register transactions to list: by register, operator, type and time span, one page of them.
    /// </summary>
    [Serializable]
    public class RegisterTransactionInfoFilter
    {
        public int? RegisterId { get; set; }
        public int? CreatedById { get; set; }
        public RegisterTransactionType? Type { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// The next reservation of a host and the login block rules around it, for the client program.
    /// </summary>
    [Serializable]
    public class ClientReservationData
    {
        public int NextReservationId { get; set; }
        public DateTime? NextReservationTime { get; set; }
        public bool EnableLoginBlock { get; set; }
        /// <summary>
        /// Minutes before the reservation that logins are blocked.
        /// </summary>
        public int LoginBlockTime { get; set; }
        public bool EnableLoginUnblock { get; set; }
        /// <summary>
        /// Minutes after the reservation start that logins are unblocked.
        /// </summary>
        public int LoginUnblockTime { get; set; }
    }
}

namespace ServerService
{
    /// <summary>
    /// An active user session with its user and host.
    /// </summary>
    [Serializable]
    public class UserSessionInfoExtended
    {
        public SessionState SessionState { get; set; }
        public double Span { get; set; }
        public int Slot { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public int UserGroupId { get; set; }
        public string UserGroupName { get; set; }
        public DateTime? LastLogin { get; set; }
        public DateTime? LastLogout { get; set; }
        public int HostId { get; set; }
        public int HostNumber { get; set; }
        public string HostName { get; set; }
        public int? HostGroupId { get; set; }
        public string HostGroupName { get; set; }
    }
}
