using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A member registration view as the web API returns it.
/// </summary>
public class MemberRegistrationViewModel
{
    public string Address { get; set; }

    /// <summary>
    /// Keyed by an int. Each value is an unnamed triple of two flags and a string, read by position
    /// as Item1, Item2 and Item3.
    /// </summary>
    public Dictionary<int, System.Tuple<bool, bool, string>> Agreements { get; set; }

    /// <summary>
    /// Not nullable here, unlike OperatorModel.BirthDate, so an unset value reads as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime BirthDate { get; set; }

    public string BusinessName { get; set; }

    public string City { get; set; }

    public IEnumerable<CountryInfo> Countries { get; set; }

    public string Country { get; set; }

    public string CurrentCallingCode { get; set; }

    public string CurrentCountryCode { get; set; }

    public string Email { get; set; }

    public string FirstName { get; set; }

    public bool IsWebRegistrationEnabled { get; set; }

    public string LastName { get; set; }

    public string MobilePhone { get; set; }

    public string Password { get; set; }

    public string Phone { get; set; }

    public string PostCode { get; set; }

    public string ProcessedUserAgreements { get; set; }

    public UserInfoTypes RequiredUserInfo { get; set; }

    public Sex Sex { get; set; }

    public string Token { get; set; }

    public string Username { get; set; }

    public RegistrationVerificationMethod VerificationMethod { get; set; }
}
