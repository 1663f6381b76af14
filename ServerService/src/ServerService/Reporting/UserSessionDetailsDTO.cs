using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    public class UserSessionDetailsDTO
    {
        /// <summary>
        /// Both times are nullable, while Span is a plain double.
        /// </summary>
        public DateTime? EndTime { get; set; }
        public DateTime? StartTime { get; set; }
        public double Span { get; set; }
        public int UserId { get; set; }
        public bool UserIsGuest { get; set; }
        public int Id { get; set; }
        public int UserGroupId { get; set; }
        public string UserName { get; set; }
        public int HostId { get; set; }
        public string HostName { get; set; }
        public int HostNumber { get; set; }
        public int Slot { get; set; }
        /// <summary>
        /// The operator ids are nullable; the name fields beside them are plain strings.
        /// </summary>
        public int? LoginOperatorId { get; set; }
        public string LoginOperatorName { get; set; }
        public SessionState State { get; set; }
        public int? LogoutOperatorId { get; set; }
        public string LogoutOperatorName { get; set; }
        public decimal TotalMinutes { get; set; }
        /// <summary>
        /// Duration is text and TotalMinutes a decimal; the two are set separately.
        /// </summary>
        public string Duration { get; set; }
        public string MoveHostName { get; set; }
        public string Init { get; set; }
    }
}
