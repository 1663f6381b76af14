namespace Gizmo.DAL.Entities
{
    public partial class PresetTimeSale : EntityBase
    {
        public int DisplayOrder { get; set; }
        /// <summary>
        /// The preset value is stored as a string, so readers must parse it.
        /// </summary>
        public string Value { get; set; }
    }
}
