namespace SharedLib.Applications
{
    using System;

    public interface IApplicationProfile
    {
        string Title { get; set; }
    }

    /// <summary>
    /// A deployment an executable uses.
    /// </summary>
    [Serializable]
    public class DeploymentProfile : ItemBase
    {
    }

    /// <summary>
    /// A license an executable uses.
    /// </summary>
    [Serializable]
    public class LicenseProfile : ItemBase
    {
    }
}

namespace SharedLib
{
    using System;

    /// <summary>
    /// A personal user file an executable keeps.
    /// </summary>
    [Serializable]
    public class PersonalUserFile : ItemBase
    {
    }
}
