namespace Gizmo.Web.Api.Models;

/// <summary>
/// Values are powers of two so options combine, e.g. Contains|StartsWith is 33.
/// </summary>
[Flags]
public enum CompareStringOptions
{
    Contains = 1,
    EndsWith = 2,
    Equals = 4,
    IsNotNullOrEmpty = 8,
    IsNullOrEmpty = 16,
    StartsWith = 32,
}
