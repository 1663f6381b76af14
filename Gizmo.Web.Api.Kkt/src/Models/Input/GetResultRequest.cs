/*
 * Holds only a CommandId Guid, which is Guid.Empty unless set.
 */
using System;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class GetResultRequest
{
    public Guid CommandId { get; set; }
}
