namespace SharedLib.Plugins
{
    using System;

    public interface IPluginConfiguration
    {
        string FileName { get; set; }
    }

    /// <summary>
    /// A mapping of a share to a host drive; BelvaZo.Core.MappingsConfiguration implements it.
    /// </summary>
    public interface IMappingsConfiguration
    {
    }

    /// <summary>
    /// A plugin library a module loads.
    /// </summary>
    [Serializable]
    public class PluginConfiguration : IPluginConfiguration
    {
        public string FileName { get; set; }
        public ModuleScopes Scope { get; set; }
        public bool Load { get; set; }
    }
}
