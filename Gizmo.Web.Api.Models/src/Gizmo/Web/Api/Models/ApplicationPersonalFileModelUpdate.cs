using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application personal file.
/// </summary>
public class ApplicationPersonalFileModelUpdate : IModelIntIdentifier, IApplicationPersonalFileModel
{
    public bool Accessible { get; set; }

    public SharedLib.PersonalFileActivationType Activation { get; set; }

    public string Caption { get; set; }

    public bool CleanUp { get; set; }

    public int CompressionLevel { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// DirectoryOptions is a class, so it may be null rather than empty.
    /// </summary>
    public ApplicationPersonalFileModelDirectoryOptions DirectoryOptions { get; set; }

    /// <summary>
    /// Id comes from IModelIntIdentifier; the other fields match the create model, which shares
    /// IApplicationPersonalFileModel.
    /// </summary>
    public int Id { get; set; }

    public int MaxQuota { get; set; }

    public string Name { get; set; }

    public string Source { get; set; }

    public bool Store { get; set; }

    public PersonalUserFileType Type { get; set; }
}
