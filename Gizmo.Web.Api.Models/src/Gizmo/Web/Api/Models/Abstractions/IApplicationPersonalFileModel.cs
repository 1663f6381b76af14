using Gizmo.Web.Api.Models;
using SharedLib;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application personal file model and its create and update models share.
/// </summary>
public interface IApplicationPersonalFileModel
{
    bool Accessible { get; set; }

    SharedLib.PersonalFileActivationType Activation { get; set; }

    string Caption { get; set; }

    bool CleanUp { get; set; }

    int CompressionLevel { get; set; }

    string Description { get; set; }

    ApplicationPersonalFileModelDirectoryOptions DirectoryOptions { get; set; }

    int MaxQuota { get; set; }

    string Name { get; set; }

    string Source { get; set; }

    bool Store { get; set; }

    PersonalUserFileType Type { get; set; }
}
