using System;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    /// <summary>
    /// Repeats the UserDTO fields and adds ban state, last login, balances, age and points.
    /// </summary>
    public class UserExportRecordDTO
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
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
        public Sex Sex { get; set; }
        public bool IsBanned { get; set; }
        public DateTime? LastLogin { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// TimeBalance and Points are ints, while Balance and Deposits are decimal.
        /// </summary>
        public int TimeBalance { get; set; }
        public decimal Deposits { get; set; }
        public int Age { get; set; }
        public int Points { get; set; }
    }
}
