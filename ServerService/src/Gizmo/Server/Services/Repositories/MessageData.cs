/*
 * Pairs a message with host login info; ToString renders both quoted on one line.
 */
namespace Gizmo.Server.Services.Repositories
{
    public partial class MessageData
    {
        public string Message { get; set; }

        public string HostLoginInfo { get; set; }

        public override string ToString() => $"Host:['{HostLoginInfo}'] Message:'{Message}'";
    }
}
