using SharedLib.Plugins;

namespace BelvaZo.Core
{
    /// <summary>
    /// A folder a host mounts as a drive, as the server hands it out with the client settings.
    /// </summary>
    [Serializable]
    public class MappingsConfiguration : IMappingsConfiguration
    {
        public string Label { get; set; }

        public string SourcePath { get; set; }

        public string MountPoint { get; set; }

        public MountPointType Type { get; set; }

        /// <summary>
        /// In MiB; 0 takes the size of the drive holding the source.
        /// </summary>
        public int VolumeSize { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool DirectAccess { get; set; }

        public bool ReadOnly { get; set; }

        public bool UseCredentials { get; set; }
    }
}
