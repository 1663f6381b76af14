namespace Gizmo.Web.Api.Models;

/// <summary>
/// Include and exclude lists are single strings; their separator is not defined here.
/// </summary>
public class ApplicationPersonalFileModelDirectoryOptions
{
    public string ExcludeDirectories { get; set; }

    public string ExcludeFiles { get; set; }

    public string IncludeDirectories { get; set; }

    public string IncludeFiles { get; set; }

    public bool IncludeSubDirectories { get; set; }
}
