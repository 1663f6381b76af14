/*
 * Runs the web member registration flow. Index assembles the form model: the enabled user
 * agreements, the business name, a country list with a single derived calling code per country,
 * the required user info of the default user group, and the web registration settings. The JSON
 * endpoints let the page check a username or mobile number, start email or SMS verification and
 * validate a confirmation code. Starting verification returns a token. Complete posts the form and
 * creates the account, directly when the verification method is Credentials, otherwise by
 * redeeming that token. It then records each agreement the user accepted or rejected.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ServerService;
using ServerService.Reporting;
using ServerService.Web.Api.Controllers.Models;
using SharedLib;
using SharedLib.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("[controller]")]
    public class MemberRegistrationController : WebControllerBase
    {
        private readonly ServerService.Service _service;
        private readonly UserAgreementsService _userAgreementsService;
        private readonly RegistrationService _registrationService;
        private readonly IViewLocalizerService _viewLocalizerService;

        public MemberRegistrationController(ServerService.Service service, UserAgreementsService userAgreementsService, RegistrationService registrationService, IViewLocalizerService viewLocalizerService)
        {
            _service = service;
            _userAgreementsService = userAgreementsService;
            _registrationService = registrationService;
            _viewLocalizerService = viewLocalizerService;
        }

        // telephone calling code is sometimes single digit and sometimes double, this function tries to work out which is used
        private string GetCallingCode(IEnumerable<string> callingCodes)
        {
            // Reduces a country's list of calling codes to their longest common prefix. For
            // example, ["1264", "1268"] gives "126" and ["44"] gives "44".
            string result = string.Empty;
            if (callingCodes.Count() < 2)
            {
                // DefaultIfEmpty makes an empty list yield "00"; a single code is returned
                // unchanged.
                result = callingCodes.DefaultIfEmpty("00").FirstOrDefault();
            }
            else
            {
                // Comparison runs only over the length of the shortest code, so indexing into
                // every code at position i stays in range.
                int minLengthCode = callingCodes.Min(a => a.Length);
                string toCompareTo = callingCodes.Where(a => a.Length == minLengthCode).FirstOrDefault();
                string commonPart = toCompareTo;
                bool brk = false;
                // If no mismatch is found, commonPart stays the whole shortest code, for example
                // ["1", "1242"] gives "1".
                for (int i = 0; i < toCompareTo.Length; i++)
                {
                    foreach (string callingCode in callingCodes)
                    {
                        if (callingCode[i] != toCompareTo[i])
                        {
                            brk = true;
                            break;
                        }
                    }

                    if (brk)
                    {
                        // Keeps the characters before the first mismatch; a mismatch at position 0
                        // gives an empty string.
                        commonPart = toCompareTo.Substring(0, i);
                        break;
                    }
                }

                result = commonPart;
            }

            return result;
        }

        [Route("")]
        [Route("[action]")]
        public async Task<IActionResult> Index()
        {
            var viewModel = new MemberRegistrationViewModel();

            // The very large limit pulls every enabled agreement in one page.
            var agreements = await _userAgreementsService.GetUserAgreementsAsync(new UserAgreementsFilter { Pagination = new ModelFilterPagination { Limit = 1000000 }, IsEnabled = true });

            viewModel.BusinessName = _service.SettingGet<string>("BUSINESS_NAME");

            viewModel.Agreements = new Dictionary<int, Tuple<bool, bool, string>>();
            // The tuple holds IgnoreState, IsRejectable and the agreement text, keyed by agreement
            // Id. The view reads these to decide how each agreement is shown and whether it may be
            // refused.
            foreach (var agreement in agreements.Data.OrderBy(a => a.DisplayOrder))
            {
                viewModel.Agreements[agreement.Id] = new Tuple<bool, bool, string>(agreement.IgnoreState, agreement.IsRejectable, agreement.Agreement);
            }

            // This region code is matched below against each country's Alpha2Code to preselect the
            // calling code.
            viewModel.CurrentCountryCode = _service.OriginalRegion;

            var assembly = Assembly.GetExecutingAssembly();
            // The JSON must be embedded in the executing assembly under exactly this manifest
            // name.
            string resourceName = "ServerService.Resources.Data.countries.json";

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var sr = new System.IO.StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                var serializer = new JsonSerializer();
                // Countries is a lazily sorted sequence over the deserialized objects. Each later
                // enumeration re-sorts the same instances, so the calling codes set in the loop
                // below stay visible to the lookup and to the view.
                viewModel.Countries = serializer.Deserialize<IEnumerable<CountryInfo>>(reader).OrderBy(a => a.Name);
                foreach (var item in viewModel.Countries)
                {
                    item.CallingCode = GetCallingCode(item.CallingCodes);
                }

                // If no country matches the region, CurrentCallingCode is left unset.
                var itemInfo = viewModel.Countries.Where(a => a.Alpha2Code == viewModel.CurrentCountryCode).FirstOrDefault();
                if (itemInfo is not null)
                {
                    viewModel.CurrentCallingCode = itemInfo.CallingCode;
                }


                var userGroups = _service.UserGroupGet().AsQueryable();
                Gizmo.DAL.Entities.UserGroup defaultGroup = null;
                // The first group flagged IsDefault wins. With none, RequiredUserInfo keeps its
                // default value.
                foreach (var item in userGroups)
                {
                    if (item.IsDefault)
                    {
                        defaultGroup = item;
                        break;
                    }
                }

                if (defaultGroup is not null)
                {
                    viewModel.RequiredUserInfo = defaultGroup.RequiredUserInfo;
                }

                var cf = _service.ConfigurationGet();
                // These two settings are read again in Complete, so the form and the final
                // submission follow the same configuration.
                viewModel.IsWebRegistrationEnabled = cf.Client.General.IsWebRegistrationEnabled;
                viewModel.VerificationMethod = cf.Client.General.VerificationMethod;

                return View(viewModel);
            }
        }

        [HttpPost("email")]
        public async Task<IActionResult> CreateByEmail(string emailAddress)
        {
            VerificationStartResultModelEmail result = null;

            // An email already on an account is refused before any verification starts. Any other
            // non-Ok start result collapses to Error, and the token, email and code length are
            // returned only on Ok.
            if (_service.UserEmailExist(emailAddress))
            {
                result = new VerificationStartResultModelEmail { Result = VerificationStartResultCode.EmailInUse };
            }
            else
            {
                var registratrationResult = await _registrationService.AccountCreationByEmailStartAsync(emailAddress);
                if (registratrationResult.Result == VerificationStartResultCode.Ok)
                {
                    result = new VerificationStartResultModelEmail
                    {
                        Result = VerificationStartResultCode.Ok,
                        Token = registratrationResult.Token,
                        Email = registratrationResult.Email,
                        CodeLength = registratrationResult.CodeLength,
                    };
                }
                else
                {
                    result = new VerificationStartResultModelEmail { Result = VerificationStartResultCode.Error };
                }
            }

            return Json(result);
        }

        [HttpPost("mobile")]
        public async Task<IActionResult> CreateByMobile(string mobilePhoneNumber)
        {
            VerificationStartResultModelMobilePhone result = null;

            // Confirmation is always sent by SMS. Unlike email, there is no pre-check here, so an
            // in-use number is known only from the service's result code.
            var registratrationResult = await _registrationService.AccountCreationByMobilePhoneStartAsync(mobilePhoneNumber, ConfirmationCodeDeliveryMethod.Sms);

            if (registratrationResult.Result == VerificationStartResultCode.Ok)
            {
                result = new VerificationStartResultModelMobilePhone
                {
                    Result = VerificationStartResultCode.Ok,
                    Token = registratrationResult.Token,
                    MobilePhone = registratrationResult.MobilePhone,
                    DeliveryMethod = registratrationResult.DeliveryMethod,
                    CodeLength = registratrationResult.CodeLength,
                };
            }
            else if (registratrationResult.Result == VerificationStartResultCode.MobilePhoneInUse)
            {
                // MobilePhoneInUse is passed through so the page can show it; every other non-Ok
                // code becomes Error.
                result = new VerificationStartResultModelMobilePhone { Result = VerificationStartResultCode.MobilePhoneInUse };
            }
            else
            {
                result = new VerificationStartResultModelMobilePhone { Result = VerificationStartResultCode.Error };
            }

            return Json(result);
        }

        [HttpGet("username")]
        public async Task<IActionResult> CheckUserName(string username)
        {
            // Returns true only when the name is available. It must be non-empty, contain no
            // space, pass the invalid-character check, and match no existing label ignoring case.
            if (string.IsNullOrEmpty(username))
            {
                return Json(false);
            }

            if (username.Contains(" "))
            {
                return Json(false);
            }

            if (!ValidationFileInvalidCharacters.IsValid(username))
            {
                return Json(false);
            }

            var users = await _service.GetUsersByUsernameAsync(username);
            // Only exact matches ignoring case count, so an existing "bob" rejects "Bob", but a
            // longer returned label such as "bobby" does not.
            var matches = users.Where(a => { return a.label.Equals(username, StringComparison.InvariantCultureIgnoreCase); });

            if (matches.Count() > 0)
            {
                return Json(false);
            }

            return Json(true);
        }

        [HttpGet("mobile")]
        public async Task<IActionResult> CheckMobile(string mobile)
        {
            // The number must pass both the basic format check and the parsing check before the
            // in-use lookup runs. The answer is Invalid, InUse or Valid.
            if (!Validaton.IsValidMobilePhone(mobile))
            {
                return Json(MobilePhoneStates.Invalid);
            }

            string parseResult = string.Empty;
            if (!Validaton.IsValidMobilePhoneWithParse(mobile, string.Empty, out parseResult))
            {
                return Json(MobilePhoneStates.Invalid);
            }

            var matches = await _service.CheckUsersByPhoneAsync(mobile);
            if (matches)
            {
                return Json(MobilePhoneStates.InUse);
            }

            return Json(MobilePhoneStates.Valid);
        }

        [HttpGet("confirmationcode")]
        public async Task<IActionResult> CheckConfirmationCode(string token, string confirmationCode, [FromServices]TokenService tokenService, CancellationToken cancellationToken)
        {
            // TokenService is resolved per call from the service container. The code is checked
            // against the token only for the AccountActivation type.
            var result = await tokenService.IsValidAsync(token, confirmationCode, TokenType.AccountActivation, cancellationToken);
            return Json(result);
        }

        [HttpPost]
        [Route("[action]")]
        public async Task<IActionResult> Complete(MemberRegistrationViewModel model)
        {
            var registrationEntry = new AccountCreationResult();
            // Any binding or validation error stops creation. All error messages are joined with
            // newlines into one Error result.
            if ( ! ModelState.IsValid)
            {
                var messages = new List<string>();
                foreach (var modelStateEntry in ModelState.Values)
                {
                    foreach (var error in modelStateEntry.Errors)
                    {
                        messages.Add(error.ErrorMessage);
                    }
                }

                registrationEntry.Result = AccountCreationCompleteResultCode.Error;
                registrationEntry.Message = string.Join("\n", messages);
            }
            else
            {
                // The password is not on the entity; it is passed separately to the registration
                // service.
                var newUser = new Gizmo.DAL.Entities.UserMember
                {
                    Username = model.Username,
                    FirstName = model.FirstName,
                    LastName = model.LastName,
                    City = model.City,
                    Country = model.Country,
                    Address = model.Address,
                    PostCode = model.PostCode,
                    BirthDate = model.BirthDate,
                    Sex = model.Sex,
                    Phone = model.Phone,
                    MobilePhone = model.MobilePhone,
                    Email = model.Email,
                };

                var cf = _service.ConfigurationGet();
                if (cf.Client.General.IsWebRegistrationEnabled)
                {
                    // Credentials creates the account directly. Any other verification method
                    // needs the token returned earlier by CreateByEmail or CreateByMobile.
                    if (cf.Client.General.VerificationMethod == RegistrationVerificationMethod.Credentials)
                    {
                        var registratrationResult = await _registrationService.AccountCreationCompleteAsync(newUser, model.Password);
                        registrationEntry.Result = registratrationResult.Result;
                        registrationEntry.Message = registratrationResult.Result.ToString();
                        registrationEntry.UserId = registratrationResult.CreatedUserId;
                    }
                    else
                    {
                        var registratrationResult = await _registrationService.AccountCreationCompleteByTokenAsync(model.Token, newUser, model.Password);
                        // Token-specific result codes are reduced to Ok or Error, while Message
                        // keeps the original code's name.
                        registrationEntry.Result = registratrationResult.Result == AccountCreationByTokenCompleteResultCode.Ok ? AccountCreationCompleteResultCode.Ok : AccountCreationCompleteResultCode.Error;
                        registrationEntry.Message = registratrationResult.Result.ToString();
                        registrationEntry.UserId = registratrationResult.CreatedUserId;
                    }

                    // Agreement choices are recorded only after a user id comes back, so a failed
                    // creation stores none.
                    if (!string.IsNullOrEmpty(model.ProcessedUserAgreements))
                    {
                        if (registrationEntry.UserId.HasValue)
                        {
                            // The field holds a JSON array such as
                            // [{"Id":3,"State":1},{"Id":4,"State":0}], which accepts agreement 3
                            // and rejects agreement 4. Any State other than 1 counts as a
                            // rejection.
                            var processedAgreements = JsonConvert.DeserializeObject<List<ProcessedUserAgreement>>(model.ProcessedUserAgreements);
                            foreach (var agreement in processedAgreements)
                            {
                                if (agreement.State == 1)
                                    await _service.AcceptUserAgreementForUserAsync(agreement.Id, registrationEntry.UserId.Value);
                                else
                                    await _service.RejectUserAgreementForUserAsync(agreement.Id, registrationEntry.UserId.Value);
                            }
                        }
                    }
                }
                else
                {
                    // Registration turned off in configuration yields a localized Error even when
                    // the form itself is valid.
                    registrationEntry.Result = AccountCreationCompleteResultCode.Error;
                    registrationEntry.Message = _viewLocalizerService.GetLocalizedStringValue("REGISTRATION_REGISTRATION_IS_DISABLED");
                }
            }

            // The same view is returned for success and failure; the page reads Result and Message
            // to tell them apart.
            return View(registrationEntry);
        }

        /// <summary>
        /// Shape of one entry in the ProcessedUserAgreements JSON, used only for deserialization in
        /// Complete.
        /// </summary>
        private class ProcessedUserAgreement
        {
            public int Id { get; set; }
            public int State { get; set; }
        }
    }
}
