namespace Gizmo.DAL.Entities
{
    public partial class AppRating : EntityBase
    {
        public int AppId { get; set; }
        public DateTime Date { get; set; }
        public int RatingsCount { get; set; }
        public virtual User User { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The name is kept as text beside UserId and the User navigation, so it may differ from
        /// the User row.
        /// </summary>
        public string Username { get; set; }
        public int Value { get; set; }
    }
}
