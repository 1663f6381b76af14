/*
 * Exposes a versioned, secured GET endpoint at keys/reserved/info that returns the service's
 * license key reservation records.
 */
using Gizmo.Web.Api.Models;
using Gizmo.DAL.Entities;
using System.Collections.Generic;
using System.Net.Http;
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class LicensesController : SecuredControllerWithServiceBase
    {
        public LicensesController(Service service) : base(service)
        {
        }

        [Route("keys/reserved/info")]
        [HttpGet]
        public IEnumerable<LicenseKeyReservationInfo> LicenseKeys()
        {
            var licenseKeyReservationInfos = Service.LicenseKeyReservationGet();

            // The sequence from the service is returned as is, with no mapping or copying in this
            // action.
            return licenseKeyReservationInfos;
        }
    }
}
