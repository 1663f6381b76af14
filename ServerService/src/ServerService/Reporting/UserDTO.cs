using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    public class UserDTO
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// BirthDate is nullable, but Registered is not and defaults to DateTime.MinValue.
        /// </summary>
        public DateTime? BirthDate { get; set; }
        public DateTime Registered { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public string PostCode { get; set; }
        /// <summary>
        /// Sex uses the shared enum type rather than a string.
        /// </summary>
        public Sex Sex { get; set; }
    }
}
