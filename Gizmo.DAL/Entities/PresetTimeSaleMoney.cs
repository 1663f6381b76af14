namespace Gizmo.DAL.Entities
{
    public partial class PresetTimeSaleMoney : EntityBase
    {
        public int DisplayOrder { get; set; }
        /// <summary>
        /// The money preset is stored as a string, not a decimal.
        /// </summary>
        public string Value { get; set; }
    }
}
