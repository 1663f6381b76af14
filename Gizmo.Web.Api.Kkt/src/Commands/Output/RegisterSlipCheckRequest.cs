/*
 * Slimmer check registration request. It sends the same "RegisterCheck" command literal as
 * RegisterCheckRequest but only the device, the fiscal and print flags and the CheckString lines.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using System;
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    /// <summary>
    /// It keeps the base Timeout of 0, not the 30 that RegisterCheckRequest sets.
    /// </summary>
    internal sealed class RegisterSlipCheckRequest : CommandRequest
    {
        public override string Command { get; set; } = "RegisterCheck";
        public int NumDevice { get; set; }
        public bool IsFiscalCheck { get; set; }
        public bool NotPrint { get; set; }
        public CheckString[] CheckStrings { get; set; } = Array.Empty<CheckString>();
    }
}
