using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// One executable license row. IsExpired is stored as set and is not derived from
    /// ExpirationTime.
    /// </summary>
    public class AppExeLicenseDTO
    {
        public int Id { get; set; }
        public int AppExeId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime ExpirationTime { get; set; }
        public bool IsAdminOnly { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsExpired { get; set; }
        public bool IsForAllUsers { get; set; }
        public int SpanInMinutes { get; set; }
        public string SpanOverSession { get; set; }
    }
}
