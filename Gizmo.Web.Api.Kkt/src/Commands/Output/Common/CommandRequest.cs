/*
 * Abstract base of the Output request types. Each subclass overrides Command with its own literal
 * name, and every instance gets a fresh GUID string as IdCommand.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output.Common
{
    using System;

    internal abstract class CommandRequest
    {
        public abstract string Command { get; set; }

        /// <summary>
        /// Evaluated per instance, so two requests built one after the other get different ids;
        /// reuse an object only if a repeated id is intended.
        /// </summary>
        public string IdCommand { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// RegisterCheckRequest hides this with its own Timeout defaulting to 30. Read through a
        /// CommandRequest reference, Timeout still gives this 0.
        /// </summary>
        public int Timeout { get; set; } = 0;

        public string? KeySubLicensing { get; set; } = null;
    }
}
