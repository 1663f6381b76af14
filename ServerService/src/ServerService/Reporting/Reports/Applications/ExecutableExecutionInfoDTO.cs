using System;

namespace ServerService.Reporting.Reports.Applications
{
    /// <summary>
    /// Flat row mixing per-execution and aggregate fields. Members left unset keep their defaults:
    /// 0, null or DateTime.MinValue.
    /// </summary>
    public class ExecutableExecutionInfoDTO
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public Gizmo.DAL.Entities.UserSession UserSession { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Username and UserName are separate properties that differ only in case; each must be set
        /// on its own.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Span, SpanInMinutes and Duration are stored separately, as are StopTime and EndTime;
        /// nothing here keeps them consistent.
        /// </summary>
        public double Span { get; set; }
        public double SpanInMinutes { get; set; }
        /// <summary>
        /// LicenseId and HostGroupId are nullable, unlike UserId and UserGroupId.
        /// </summary>
        public int? LicenseId { get; set; }
        public int ExecutableId { get; set; }
        public bool IsGuest { get; set; }
        public Gizmo.Web.Api.Models.UserInfoModel User { get; set; }
        public ServerService.Reporting.AppExeLicenseDTO License { get; set; }
        public int TotalExecutions { get; set; }
        public double TotalSeconds { get; set; }
        public DateTime EndTime { get; set; }
        public string ExecutableName { get; set; }
        public int UniqueUsers { get; set; }
        public int UniqueSessions { get; set; }
        public int UserGroupId { get; set; }
        public int? HostGroupId { get; set; }
        public string ProductName { get; set; }
        public string OriginalFilename { get; set; }
        public string FileDescription { get; set; }
        public string Path { get; set; }
        public string ProductVersion { get; set; }
        public string Filename { get; set; }
        public string LegalCopyright { get; set; }
        public string AssemblyVersion { get; set; }
        public string UserName { get; set; }
        public int ExecutionsCount { get; set; }
        public int Id { get; set; }
        public double Duration { get; set; }
        public ExecutableExtendedInfoDTO Executable { get; set; }
        public string AliasName { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
