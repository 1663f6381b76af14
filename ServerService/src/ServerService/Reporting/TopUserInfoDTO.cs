namespace ServerService.Reporting
{
    public class TopUserInfoDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Score { get; set; }
        /// <summary>
        /// Score and ScoreText are set separately; neither is derived from the other here.
        /// </summary>
        public string ScoreText { get; set; }
    }
}
