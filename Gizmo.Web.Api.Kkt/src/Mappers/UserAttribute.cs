/*
 * Copies the Name and Value of a user attribute from the input model into its command form.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class UserAttribute
{
    public static Commands.Output.UserAttribute ToCommandItem(this Models.Input.UserAttribute model) => new()
    {
        Name = model.Name,
        Value = model.Value
    };
}
