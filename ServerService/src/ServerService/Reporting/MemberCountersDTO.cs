namespace ServerService.Reporting
{
    /// <summary>
    /// Three member counts for one report.
    /// </summary>
    public class MemberCountersDTO
    {
        public int NewMembers { get; set; }
        public int TotalMembers { get; set; }
        public int BannedMembers { get; set; }
    }
}
