namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Reply to a command that failed; Message tells why.
    /// </summary>
    public class CompanionErrorCommandMessage : CompanionCommandMessageBase
    {
        public CompanionErrorCommandMessage()
        {
        }

        public CompanionErrorCommandMessage(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        /// <summary>
        /// Throws the exception the reply stands for, when it stands for a known one; a plain
        /// error does not throw here.
        /// </summary>
        public virtual void TryThrow()
        {
        }
    }
}
