using System.ComponentModel.DataAnnotations.Schema;

namespace Gizmo.DAL.Entities
{
    public partial class UserNote
    {
        /// <summary>
        /// The note text under the names the note update uses.
        /// </summary>
        [NotMapped]
        public string Note { get => Text; set => Text = value; }

        [NotMapped]
        public DateTime CreatedDate { get => CreatedTime; set => CreatedTime = value; }

        [NotMapped]
        public int CreatedByUserId { get => CreatedById; set => CreatedById = value; }
    }
}
