namespace Gizmo.Server.Services
{
    /// <summary>
    /// A file attached to a mail.
    /// </summary>
    public sealed class MailAttachement
    {
        public string FileName { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Sends mail through the configured SMTP server.
    /// </summary>
    public interface IEmailDeliveryService
    {
        bool CanDispatch { get; }

        Task SendMailAsync(string html, string sender, string senderName, string recepient, string recepientName, string subject, List<MailAttachement> attachements, CancellationToken ct = default);

        Task SendAsHtmlAsync(string html, string sender, string senderName, string recepient, string recepientName, string subject, CancellationToken ct = default);
    }
}
