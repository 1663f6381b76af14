namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// A total time span, given in seconds.
    /// </summary>
    public class SpanResult
    {
        public SpanResult(double seconds)
        {
            Span = TimeSpan.FromSeconds(seconds);
        }

        public TimeSpan Span { get; }
    }
}
