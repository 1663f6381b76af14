/*
 * Serves two GET pages, Success and Failure, each rendering its own view with no model. Each takes
 * an optional Guid named intent from the query string.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace Gizmo.Server.Web.Controllers
{
    public class PaymentsController : WebControllerBase
    {
        private readonly ServerService.Service _service;

        public PaymentsController(ServerService.Service service)
        {
            _service = service;
        }

        [HttpGet]
        public IActionResult Success([FromQuery] Guid? intent)
        {            
            return this.View();
        }

        [HttpGet]
        public IActionResult Failure([FromQuery] Guid? intent)
        {
            return this.View();
        }
    }
}
