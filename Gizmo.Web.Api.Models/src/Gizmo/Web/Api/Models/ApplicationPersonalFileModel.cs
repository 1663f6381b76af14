using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application personal file as the web API returns it.
/// </summary>
public class ApplicationPersonalFileModel : IWebApiModel
{
    public bool Accessible { get; set; }

    public SharedLib.PersonalFileActivationType Activation { get; set; }

    public string Caption { get; set; }

    public bool CleanUp { get; set; }

    /// <summary>
    /// CompressionLevel and MaxQuota are plain ints, and this type enforces no range on them.
    /// </summary>
    public int CompressionLevel { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// DirectoryOptions is a class and can be null.
    /// </summary>
    public ApplicationPersonalFileModelDirectoryOptions DirectoryOptions { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public int MaxQuota { get; set; }

    public string Name { get; set; }

    public string Source { get; set; }

    public bool Store { get; set; }

    public PersonalUserFileType Type { get; set; }
}
