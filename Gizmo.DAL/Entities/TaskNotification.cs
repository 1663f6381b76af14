namespace Gizmo.DAL.Entities
{
    public partial class TaskNotification : TaskBase
    {
        /// <summary>
        /// NotificationOptions uses its own SharedLib option type.
        /// </summary>
        public string Message { get; set; }
        public global::SharedLib.TaskNotificationOptionType NotificationOptions { get; set; }
        public string Title { get; set; }
    }
}
