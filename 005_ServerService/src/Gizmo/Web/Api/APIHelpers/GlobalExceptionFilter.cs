using System;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Gizmo.Web.Api.APIHelpers
{
    public partial class GlobalExceptionFilter : Attribute, IExceptionFilter
    {
    }
}
