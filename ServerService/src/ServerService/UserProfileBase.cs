using IntegrationLib;

using SharedLib;

using System;

namespace ServerService
{
    /// <summary>
    /// The profile of a member as the client program shows and edits it.
    /// </summary>
    [Serializable]
    public class UserProfileBase
    {
        /// <summary>
        /// The class is marked Serializable, so property names and types are part of the data
        /// exchanged with the client program and must stay stable.
        /// </summary>
        public int Id { get; set; }

        public string UserName { get; set; }

        public string Email { get; set; }

        public bool IsEnabled { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// BirthDate and Registered are not nullable, so an unset value arrives as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime BirthDate { get; set; }

        public DateTime Registered { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string PostCode { get; set; }

        public string Phone { get; set; }

        public string MobilePhone { get; set; }

        public Sex Sex { get; set; }

        public int GroupId { get; set; }

        public UserRoles Role { get; set; }

        public string GroupName { get; set; }

        public bool CanChangePassword { get; set; }
    }
}
