/*
 * Sign-in form; validation rejects a missing or empty username or password, and both serialize as
 * data members.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Gizmo.Server.Web.View.Models
{
    [DataContract]
    public class SignInViewModel
    {
        [Required]
        [DataMember]
        public string Username { get; set; } = null!;

        [Required]
        [DataMember]
        public string Password { get; set; } = null!;
    }
}
