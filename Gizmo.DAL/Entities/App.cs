namespace Gizmo.DAL.Entities
{
    public partial class App : EntityBase
    {
        public int AgeRating { get; set; }
        public int AgeRatingType { get; set; }
        /// <summary>
        /// The category name is kept as text beside AppCategoryId. The two are not linked by a
        /// navigation property.
        /// </summary>
        public string AppCategory { get; set; }
        public int AppCategoryId { get; set; }
        public virtual ICollection<AppExe> AppExes { get; set; } = new HashSet<AppExe>();
        public virtual ICollection<AppLink> AppLinks { get; set; } = new HashSet<AppLink>();
        public virtual ICollection<AppRating> AppRatings { get; set; } = new HashSet<AppRating>();
        public virtual ICollection<AppStat> AppStats { get; set; } = new HashSet<AppStat>();
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// This is a plain non-nullable int with no navigation property, so a new App holds 0 here.
        /// </summary>
        public int DefaultExecutableId { get; set; }
        public string Description { get; set; }
        public virtual AppEnterprise Developer { get; set; }
        /// <summary>
        /// Developer and Publisher both point at AppEnterprise. Both keys are nullable, so an app
        /// may have neither.
        /// </summary>
        public int? DeveloperId { get; set; }
        public Guid Guid { get; set; }
        public bool IgnoreCreatedUpdate { get; set; }
        public bool IgnoreUpdatedUpdate { get; set; }
        public virtual AppImage Image { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public int Options { get; set; }
        public virtual AppEnterprise Publisher { get; set; }
        public int? PublisherId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
    }
}
