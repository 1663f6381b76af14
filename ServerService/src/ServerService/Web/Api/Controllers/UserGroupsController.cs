/*
 * Exposes user groups over the version 1.0 HTTP API, along with the per-group list of host groups
 * the group is not allowed to use. Reads come back from Service as data-layer entities and are
 * copied field by field into API models. Writes run the other way: the API model, bound from the
 * query string, is copied into a new Gizmo.DAL.Entities.UserGroup and passed to Service.
 * Disallowed host groups are keyed by the pair of user group id and host group id, and they can be
 * listed, checked one by one or toggled.
 */
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

// Ignore Spelling: Api

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class UserGroupsController : SecuredControllerWithServiceBase
    {
        /// <summary>
        /// The Service instance goes to the secured base class, and all actions use it through the
        /// Service property.
        /// </summary>
        public UserGroupsController(Service service) : base(service)
        {
        }

        /// <summary>
        /// Lists every user group that UserGroupGet returns, and ToList materializes the results
        /// before they are serialized.
        /// </summary>
        [HttpGet]
        public IEnumerable<Models.UserGroup> Get()
        {
            var userGroups = Service.UserGroupGet();
            return userGroups.Select(a => new Models.UserGroup
            {
                Id = a.Id,
                Name = a.Name,
                Description = a.Description,
                AppGroupId = a.AppGroupId,
                SecurityProfileId = a.SecurityProfileId,
                BillProfileId = a.BillProfileId,
                RequiredUserInfo = a.RequiredUserInfo,
                Overrides = a.Overrides,
                Options = a.Options,
                CreditLimitOptions = a.CreditLimitOptions,
                IsNegativeBalanceAllowed = a.IsNegativeBalanceAllowed,
                CreditLimit = a.CreditLimit,
                PointsAwardOptions = a.PointsAwardOptions,
                PointsMoneyRatio = a.PointsMoneyRatio,
                PointsTimeRatio = a.PointsTimeRatio,
                Points = a.Points,
                IsDefault = a.IsDefault,
                IsAgeRatingEnabled = a.IsAgeRatingEnabled,
                BillingOptions = a.BillingOptions,
                WaitingLinePriority = a.WaitingLinePriority,
                IsWaitingLinePriorityEnabled = a.IsWaitingLinePriorityEnabled,
                CreatedById = a.CreatedById,
                CreatedTime = a.CreatedTime,
                ModifiedById = a.ModifiedById,
                ModifiedTime = a.ModifiedTime
            }).ToList();
        }

        /// <summary>
        /// The user group is bound with [FromQuery], so each of its properties is read from a
        /// query-string parameter, not from a request body.
        /// </summary>
        [HttpPut]
        public int Add([FromQuery] Models.UserGroup userGroup)
        {
            // Every model field, including Id and the created and modified audit fields, is copied
            // as sent; no values are filled in here.
            var tmp = new Gizmo.DAL.Entities.UserGroup
            {
                Id = userGroup.Id,
                Name = userGroup.Name,
                Description = userGroup.Description,
                AppGroupId = userGroup.AppGroupId,
                SecurityProfileId = userGroup.SecurityProfileId,
                BillProfileId = userGroup.BillProfileId,
                RequiredUserInfo = userGroup.RequiredUserInfo,
                Overrides = userGroup.Overrides,
                Options = userGroup.Options,
                CreditLimitOptions = userGroup.CreditLimitOptions,
                IsNegativeBalanceAllowed = userGroup.IsNegativeBalanceAllowed,
                CreditLimit = userGroup.CreditLimit,
                PointsAwardOptions = userGroup.PointsAwardOptions,
                PointsMoneyRatio = userGroup.PointsMoneyRatio,
                PointsTimeRatio = userGroup.PointsTimeRatio,
                Points = userGroup.Points,
                IsDefault = userGroup.IsDefault,
                IsAgeRatingEnabled = userGroup.IsAgeRatingEnabled,
                BillingOptions = userGroup.BillingOptions,
                WaitingLinePriority = userGroup.WaitingLinePriority,
                IsWaitingLinePriorityEnabled = userGroup.IsWaitingLinePriorityEnabled,
                CreatedById = userGroup.CreatedById,
                CreatedTime = userGroup.CreatedTime,
                ModifiedById = userGroup.ModifiedById,
                ModifiedTime = userGroup.ModifiedTime,
            };

            // The new entity object itself is handed to the service, which is why its Id can be
            // read back on the next line.
            Service.UserGroupAdd(tmp);
            // The caller gets the entity's Id as it stands after UserGroupAdd: a key the service
            // writes back onto this object comes through, and otherwise it is the Id taken from
            // the query.
            return tmp.Id;
        }

        /// <summary>
        /// Like Add, this binds the whole group from the query string and returns nothing to the
        /// caller.
        /// </summary>
        [HttpPost]
        public void Update([FromQuery] Models.UserGroup userGroup)
        {
            // Same field copy as Add; a model field left out of either mapping would not be
            // stored.
            var tmp = new Gizmo.DAL.Entities.UserGroup
            {
                Id = userGroup.Id,
                Name = userGroup.Name,
                Description = userGroup.Description,
                AppGroupId = userGroup.AppGroupId,
                SecurityProfileId = userGroup.SecurityProfileId,
                BillProfileId = userGroup.BillProfileId,
                RequiredUserInfo = userGroup.RequiredUserInfo,
                Overrides = userGroup.Overrides,
                Options = userGroup.Options,
                CreditLimitOptions = userGroup.CreditLimitOptions,
                IsNegativeBalanceAllowed = userGroup.IsNegativeBalanceAllowed,
                CreditLimit = userGroup.CreditLimit,
                PointsAwardOptions = userGroup.PointsAwardOptions,
                PointsMoneyRatio = userGroup.PointsMoneyRatio,
                PointsTimeRatio = userGroup.PointsTimeRatio,
                Points = userGroup.Points,
                IsDefault = userGroup.IsDefault,
                IsAgeRatingEnabled = userGroup.IsAgeRatingEnabled,
                BillingOptions = userGroup.BillingOptions,
                WaitingLinePriority = userGroup.WaitingLinePriority,
                IsWaitingLinePriorityEnabled = userGroup.IsWaitingLinePriorityEnabled,
                CreatedById = userGroup.CreatedById,
                CreatedTime = userGroup.CreatedTime,
                ModifiedById = userGroup.ModifiedById,
                ModifiedTime = userGroup.ModifiedTime,
            };

            // The entity passed here carries the client-supplied Id, and UserGroupUpdate receives
            // it in that form.
            Service.UserGroupUpdate(tmp);
        }

        /// <summary>
        /// Deletes by numeric id alone and returns no result to report whether a group was found.
        /// </summary>
        [Route("{userGroupId:int}")]
        [HttpDelete]
        public void Delete(int userGroupId)
        {
            Service.UserGroupRemove(userGroupId);
        }

        /// <summary>
        /// Returns the host groups that this user group is barred from, mapped to the API HostGroup
        /// model.
        /// </summary>
        [Route("{userGroupId:int}/disallowedhost")]
        [HttpGet]
        public IEnumerable<Models.HostGroup> HostDisallowedGet(int userGroupId)
        {
            var hostGroups = Service.UserGroupHostDisallowedGet(userGroupId);
            return hostGroups.Select(a => new Models.HostGroup
            {
                Id = a.Id,
                Name = a.Name,
                SkinName = a.SkinName,
                Options = a.Options,
                AppGroupId = a.AppGroupId,
                SecurityProfileId = a.SecurityProfileId,
                DefaultGuestGroupId = a.DefaultGuestGroupId,
                CreatedById = a.CreatedById,
                CreatedTime = a.CreatedTime,
                ModifiedById = a.ModifiedById,
                ModifiedTime = a.ModifiedTime
            }).ToList();
        }

        /// <summary>
        /// Checks a single user group and host group pair and returns true when that host group is
        /// disallowed for the group.
        /// </summary>
        [Route("{userGroupId:int}/disallowedhost/{hostGroupId:int}")]
        [HttpGet]
        public bool HostIsDisallowedGet(int userGroupId, int hostGroupId)
        {
            return Service.UserGroupHostIsDisallowedGet(userGroupId, hostGroupId);
        }

        /// <summary>
        /// The bool route constraint means the last path segment must parse as true or false for
        /// the route to match.
        /// </summary>
        [Route("{userGroupId:int}/disallowedhost/{hostGroupId:int}/{disallow:bool}")]
        [HttpPut]
        public void HostDisallowedSet(int userGroupId, int hostGroupId, bool disallow)
        {
            // With disallow true the host group is barred for the user group, and with false it is
            // allowed again.
            Service.UserGroupHostDisallowedSet(userGroupId, hostGroupId, disallow);
        }
    }
}
