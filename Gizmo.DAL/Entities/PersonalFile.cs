namespace Gizmo.DAL.Entities
{
    public partial class PersonalFile : EntityBase
    {
        public bool Accessible { get; set; }
        public global::SharedLib.PersonalFileActivationType Activation { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// A bare int; no range is enforced here.
        /// </summary>
        public int CompressionLevel { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Include and exclude lists are single strings, so any list format is up to the code that
        /// reads them.
        /// </summary>
        public string ExcludeDirectories { get; set; }
        public string ExcludeFiles { get; set; }
        public Guid Guid { get; set; }
        public string IncludeDirectories { get; set; }
        public string IncludeFiles { get; set; }
        /// <summary>
        /// A bare int; its unit is not stated here.
        /// </summary>
        public int MaxQuota { get; set; }
        public string Name { get; set; }
        public global::SharedLib.PersonalUserFileOptionType Options { get; set; }
        /// <summary>
        /// Free text, not checked here.
        /// </summary>
        public string Source { get; set; }
        public global::SharedLib.PersonalUserFileType Type { get; set; }
    }
}
