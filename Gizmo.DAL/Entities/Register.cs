namespace Gizmo.DAL.Entities
{
    public partial class Register : EntityBase, IDeletable
    {
        public int CreatedById { get; set; }
        public int IdleTimeout { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Free text, not validated here.
        /// </summary>
        public string MacAddress { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        /// <summary>
        /// Not mapped to a column. It reads and writes Id, so assigning it changes the entity key.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int RegisterId { get => Id; set => Id = value; }
        /// <summary>
        /// Opening cash held per register.
        /// </summary>
        public decimal StartCash { get; set; }
    }
}
