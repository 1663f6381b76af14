/*
 * Maps monetary units between data-layer entities and the API's Dto.MonetaryUnit shape for list,
 * add, update and delete endpoints. Reads copy each field from entity to DTO. Writes build a new
 * entity from a DTO bound from the query string and hand it to the service. Delete passes only the
 * integer id.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers;
using Dto = ServerService.Web.Api.Controllers.Models;
using Gizmo.Server.Web.Api.Controllers;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class MonetaryUnitController : SecuredControllerWithServiceBase
    {
        public MonetaryUnitController(Service service) : base(service)
        {
        }

        [HttpGet]
        public IEnumerable<Dto.MonetaryUnit> Get() 
        {
            var monetaryUnits = Service.MonetaryUnitGet();
            // ToList materializes the projection, so the service's sequence is fully read inside
            // the action before the list is returned.
            var monetaryUnitsResult = monetaryUnits.Select(a => new Dto.MonetaryUnit
            {
                Id = a.Id,
                Name = a.Name,
                Value = a.Value,
                DisplayOrder = a.DisplayOrder,
                IsDeleted = a.IsDeleted,
                CreatedById = a.CreatedById,
                CreatedTime = a.CreatedTime,
                ModifiedById = a.ModifiedById,
                ModifiedTime = a.ModifiedTime
            }).ToList();

            return monetaryUnitsResult;
        }

        /// <summary>
        /// Because of FromQuery, Add answers PUT and binds the unit from query-string parameters,
        /// not from the request body.
        /// </summary>
        [HttpPut]
        public int Add([FromQuery]Dto.MonetaryUnit monetaryUnit)
        {
            // All nine fields, including Id and the created and modified audit values, are copied
            // exactly as the caller sent them; nothing is defaulted or stamped here.
            var monetaryUnitDal = new Gizmo.DAL.Entities.MonetaryUnit
            {
                Id = monetaryUnit.Id,
                Name = monetaryUnit.Name,
                Value = monetaryUnit.Value,
                DisplayOrder = monetaryUnit.DisplayOrder,
                IsDeleted = monetaryUnit.IsDeleted,
                CreatedById = monetaryUnit.CreatedById,
                CreatedTime = monetaryUnit.CreatedTime,
                ModifiedById = monetaryUnit.ModifiedById,
                ModifiedTime = monetaryUnit.ModifiedTime
            };

            Service.MonetaryUnitAdd(monetaryUnitDal);

            // Id is read from the entity after MonetaryUnitAdd. If the service assigns it, the new
            // value is returned; otherwise the caller's own Id comes back.
            return monetaryUnitDal.Id;
        }
        
        /// <summary>
        /// Update answers POST. It uses the same query-string binding and field copy as Add and
        /// returns nothing.
        /// </summary>
        [HttpPost]
        public void Update([FromQuery]Dto.MonetaryUnit monetaryUnit)
        {
            var monetaryUnitDal = new Gizmo.DAL.Entities.MonetaryUnit
            {
                Id = monetaryUnit.Id,
                Name = monetaryUnit.Name,
                Value = monetaryUnit.Value,
                DisplayOrder = monetaryUnit.DisplayOrder,
                IsDeleted = monetaryUnit.IsDeleted,
                CreatedById = monetaryUnit.CreatedById,
                CreatedTime = monetaryUnit.CreatedTime,
                ModifiedById = monetaryUnit.ModifiedById,
                ModifiedTime = monetaryUnit.ModifiedTime
            };

            Service.MonetaryUnitUpdate(monetaryUnitDal);
        }

        /// <summary>
        /// Because of the int constraint, a non-numeric id segment does not match this action.
        /// </summary>
        [HttpDelete("{monetaryUnitId:int}")]
        public void Delete(int monetaryUnitId)
        {
            Service.MonetaryUnitRemove(monetaryUnitId);
        }
    }
}
