namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// ImageData is a byte array, which JSON serializers write as a base64 string.
    /// </summary>
    public class AppImageData
    {
        public int AppId { get; set; }

        public string AppTitle { get; set; }

        public DateTime CreatedTime { get; set; }

        public byte[] ImageData { get; set; }
    }
}
