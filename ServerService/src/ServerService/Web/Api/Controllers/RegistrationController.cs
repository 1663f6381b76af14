using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using Gizmo;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Gizmo.Server.Web;
using Gizmo.Server.Web.Api.Controllers;
using ServerService.Web.Api.Controllers.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authorization;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class RegistrationController : SecuredApiControllerBase
    {
        private readonly RegistrationService _registrationService;

        public RegistrationController(RegistrationService registrationService)
        {
            _registrationService = registrationService;
        }

        /// <summary>
        /// Starts the creation of a new user account by mobile phone number.
        /// </summary>
        /// <param name="mobilePhone">Mobile phone number of the new user.</param>
        [Route("mobilephone/{mobilePhone}")]
        [Throttle(Seconds = 5)]
        [HttpPost]
        public async Task<ActionResult<AccountCreationResultModelByMobilePhone>> CreatByMobilePhone(string mobilePhone)
        {
            var output = await _registrationService.AccountCreationByMobilePhoneStartAsync(mobilePhone, ConfirmationCodeDeliveryMethod.UseResponseConfirmationCode);

            return output;
        }

        /// <summary>
        /// Starts the creation of a new user account by email address.
        /// </summary>
        /// <param name="emailAddress">Email address of the new user.</param>
        [Route("email/{emailAddress}")]
        [Throttle(Seconds = 5)]
        [HttpPost]
        public async Task<ActionResult<AccountCreationResultModelByEmail>> CreatByEmail(string emailAddress)
        {
            var output = await _registrationService.AccountCreationByEmailStartAsync(emailAddress);

            return output;
        }

        /// <summary>
        /// Completes the creation of a new user account with a confirmation token.
        /// </summary>
        /// <param name="model">Registration data together with the confirmation token.</param>
        [Route("[action]")]
        [HttpPost]
        public async Task<ActionResult<AccountCreationCompleteResultModelByToken>> Complete([FromQuery]RegistrationCompleteWithTokenModel model)
        {
            var user = new Gizmo.DAL.Entities.UserMember()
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
                Email = model.Email
            };

            var output = await _registrationService.AccountCreationCompleteByTokenAsync(model.Token, user, model.Password, null);

            return output;
        }
    }
}
