namespace SharedLib
{
    using System;
    using System.Collections.Generic;
    using SharedLib.Logging;

    /// <summary>
    /// ModuleType uses ModuleEnum, where UNKNOWN (0) is the unset value.
    /// </summary>
    public interface IApplicationModule
    {
        ModuleEnum ModuleType { get; set; }
        string ModuleVersion { get; set; }
        string FileName { get; set; }
    }

    /// <summary>
    /// Type and Category use the enums in LogCategories.cs. Exception may be null when the message
    /// carries no error.
    /// </summary>
    public interface ILogMessage
    {
        DateTime Time { get; set; }
        string Message { get; set; }
        EventTypes Type { get; set; }
        LogCategories Category { get; set; }
        string Host { get; set; }
        Exception Exception { get; set; }
    }

    /// <summary>
    /// NTierLogProvider implements this contract and reports IsAvailable from its dispatcher's
    /// validity.
    /// </summary>
    public interface ILogProvider
    {
        bool IsAvailable { get; }
        void Open();
        void Close();
        void AddMessage(ILogMessage message);
    }

    public interface IRestriction
    {
        int Id { get; set; }
        int ProfileId { get; set; }
        string Parameter { get; set; }
        /// <summary>
        /// Type is a plain int, so any number is accepted here without checking.
        /// </summary>
        int Type { get; set; }
    }

    public interface ISecurityPolicy
    {
        int Id { get; set; }
        int ProfileId { get; set; }
        /// <summary>
        /// Type is a plain int with no enum behind it in this type.
        /// </summary>
        int Type { get; set; }
    }

    /// <summary>
    /// A restriction of a security profile.
    /// </summary>
    [Serializable]
    public class Restriction : IRestriction
    {
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public string Parameter { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// A policy of a security profile.
    /// </summary>
    [Serializable]
    public class SecurityPolicy : ISecurityPolicy
    {
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int Type { get; set; }
    }
}

namespace SharedLib.Management
{
    using System.Collections.Generic;

    /// <summary>
    /// VariableBase implements this and trims Name and Value on set.
    /// </summary>
    public interface IVariable
    {
        string Name { get; set; }
        string Value { get; set; }
        ModuleScopes Scope { get; set; }
    }

    public interface ISecurityProfile
    {
        string Name { get; set; }
        /// <summary>
        /// DisabledDrives is a plain int, stored as given.
        /// </summary>
        int DisabledDrives { get; set; }
        List<IRestriction> Restrictions { get; set; }
        List<ISecurityPolicy> Policies { get; set; }
    }
}
