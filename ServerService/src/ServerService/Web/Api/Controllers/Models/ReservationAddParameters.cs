namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// Every field is nullable or a reference, so a request may omit any of them. The Users and
    /// Hosts lists can arrive null.
    /// </summary>
    public class ReservationAddParameters
    {
        public int? UserId { get; set; }

        public DateTime? Date { get; set; }

        public int? Duration { get; set; }

        public string Note { get; set; }

        public string ContactEmail { get; set; }

        public string ContactPhone { get; set; }

        public List<ReservationUserParameters> Users { get; set; }

        public List<ReservationHostParameters> Hosts { get; set; }
    }

    /// <summary>
    /// This is the same shape as the add parameters plus the Id of the reservation to update.
    /// </summary>
    public class ReservationUpdateParameters : ReservationAddParameters
    {
        public int Id { get; set; }
    }

    public class ReservationUserParameters
    {
        public int UserId { get; set; }
    }

    public class ReservationHostParameters
    {
        public int HostId { get; set; }

        /// <summary>
        /// This is not nullable, so an omitted value binds as 0.
        /// </summary>
        public int PreferedUserId { get; set; }
    }
}
