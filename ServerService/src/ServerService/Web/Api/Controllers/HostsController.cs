/*
 * Serves host records through versioned HTTP API actions and translates between data-layer host
 * entities and the API model classes. Read actions fetch entities from the inherited Service and
 * pass each one through a single private converter, which picks the model subtype from the
 * entity's runtime type. Write actions build a new entity of the matching subtype from
 * query-string values and hand it to Service to insert or update. Delete, login/logout lookups,
 * lock and order-state actions pass the route id straight to Service.
 */
using Gizmo.Server.Web.Api.Controllers;
using ServerService.Web.Api.Controllers.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class HostsController : SecuredControllerWithServiceBase
    {
        /// <summary>
        /// The Service given here is what every action reaches through the inherited Service
        /// property; the controller keeps no other state between requests.
        /// </summary>
        public HostsController(Service service) : base(service){}

        #region Методы

        [HttpGet()]
        public IEnumerable<Host> Get()
        {
            // Every returned entity is converted one by one, so an empty result gives an empty
            // list rather than null.
            var hosts = Service.HostGet();
            var hostDtos = new List<Host>();
            foreach (var host in hosts)
            {
                hostDtos.Add(ConvertHostToDTO(host));
            }
            return hostDtos;
        }

        [HttpGet("{hostId:int}")]
        public Host GetById(int hostId)
        {
            var host = Service.HostGet(hostId);
            // A missing host returns null, which ASP.NET Core's default formatters send as 204 No
            // Content rather than 404.
            if (host == null)
                return null;

            var hostDto = ConvertHostToDTO(host);
            
            return hostDto;
        }

        /// <summary>
        /// The first matching type test decides the model: HostEndpoint is checked before
        /// HostComputer, and any other entity becomes a plain Host carrying only the shared fields.
        /// For example, a HostComputer entity yields a HostComputer model with Hostname and
        /// MACAddress plus the eleven shared fields.
        /// </summary>
        private Host ConvertHostToDTO(Gizmo.DAL.Entities.Host host)
        {
            Host hostDto = null;
            if (host is Gizmo.DAL.Entities.HostEndpoint)
            {
                hostDto = new HostEndpoint();
                Gizmo.DAL.Entities.HostEndpoint endpoint = host as Gizmo.DAL.Entities.HostEndpoint;
                HostEndpoint endpointDto = hostDto as HostEndpoint;
                endpointDto.MaximumUsers = endpoint.MaximumUsers;
            }
            else if (host is Gizmo.DAL.Entities.HostComputer)
            {
                hostDto = new HostComputer();
                Gizmo.DAL.Entities.HostComputer computer = host as Gizmo.DAL.Entities.HostComputer;
                HostComputer computerDto = hostDto as HostComputer;
                computerDto.Hostname = computer.Hostname;
                computerDto.MACAddress = computer.MACAddress;
            }
            else
                hostDto = new Host();

            // Shared fields are copied after the branch so every subtype receives them. A new
            // base-host field must be added here and in each of the six write actions below.
            hostDto.Id = host.Id;
            hostDto.Number = host.Number;
            hostDto.Name = host.Name;
            hostDto.HostGroupId = host.HostGroupId;
            hostDto.State = host.State;
            hostDto.IconId = host.IconId;
            hostDto.IsDeleted = host.IsDeleted;
            hostDto.CreatedById = host.CreatedById;
            hostDto.CreatedTime = host.CreatedTime;
            hostDto.ModifiedById = host.ModifiedById;
            hostDto.ModifiedTime = host.ModifiedTime;

            return hostDto;
        }

        [HttpGet("number/{hostNumber:int}")]
        public IEnumerable<Host> GetByNumber(int hostNumber)
        {
            // A list is returned rather than one host, so callers must handle zero or several
            // hosts for a number.
            var hosts = Service.HostGetByNumber(hostNumber);
            var hostDtos = new List<Host>();
            foreach (var host in hosts)
            {
                hostDtos.Add(ConvertHostToDTO(host));
            }
            return hostDtos;
        }

        /// <summary>
        /// The values bind from the query string, and the caller's Id is copied into the entity as
        /// given.
        /// </summary>
        [HttpPut("host")]
        public int Add([FromQuery] Host host)
        {
            var hostEntity = new Gizmo.DAL.Entities.Host
            {
                Id = host.Id,
                Number = host.Number,
                Name = host.Name,
                HostGroupId = host.HostGroupId,
                State = host.State,
                IconId = host.IconId,
                IsDeleted = host.IsDeleted,
                CreatedById = host.CreatedById,
                CreatedTime = host.CreatedTime,
                ModifiedById = host.ModifiedById,
                ModifiedTime = host.ModifiedTime
            };

            Service.HostAdd(hostEntity);
            // The Id returned is whatever hostEntity holds once HostAdd returns. If HostAdd does
            // not assign one, the caller's own Id is echoed back.
            return hostEntity.Id;
        }

        [HttpPut("hostcomputer")]
        public int AddHostComputer([FromQuery] HostComputer host)
        {
            // This differs from Add only in building a HostComputer entity, so Service receives
            // the computer subtype with Hostname and MACAddress.
            var hostEntity = new Gizmo.DAL.Entities.HostComputer
            {
                Id = host.Id,
                Hostname = host.Hostname,
                MACAddress = host.MACAddress,
                Number = host.Number,
                Name = host.Name,
                HostGroupId = host.HostGroupId,
                State = host.State,
                IconId = host.IconId,
                IsDeleted = host.IsDeleted,
                CreatedById = host.CreatedById,
                CreatedTime = host.CreatedTime,
                ModifiedById = host.ModifiedById,
                ModifiedTime = host.ModifiedTime
            };

            Service.HostAdd(hostEntity);
            return hostEntity.Id;
        }

        [HttpPut("hostendpoint")]
        public int AddHostEndpoint([FromQuery] HostEndpoint host)
        {
            // This builds the endpoint subtype, so MaximumUsers reaches Service along with the
            // shared fields.
            var hostEntity = new Gizmo.DAL.Entities.HostEndpoint
            {
                Id = host.Id,
                MaximumUsers = host.MaximumUsers,
                Number = host.Number,
                Name = host.Name,
                HostGroupId = host.HostGroupId,
                State = host.State,
                IconId = host.IconId,
                IsDeleted = host.IsDeleted,
                CreatedById = host.CreatedById,
                CreatedTime = host.CreatedTime,
                ModifiedById = host.ModifiedById,
                ModifiedTime = host.ModifiedTime
            };

            Service.HostAdd(hostEntity);
            return hostEntity.Id;
        }
        
        [HttpPost("host")]
        public void Update([FromQuery] Host host)
        {
            // A fresh entity is built entirely from query values, so any field the caller leaves
            // out is sent at its default value, such as null for Name, instead of keeping the
            // stored value.
            var hostEntity = new Gizmo.DAL.Entities.Host
            {
                Id = host.Id,
                Number = host.Number,
                Name = host.Name,
                HostGroupId = host.HostGroupId,
                State = host.State,
                IconId = host.IconId,
                IsDeleted = host.IsDeleted,
                CreatedById = host.CreatedById,
                CreatedTime = host.CreatedTime,
                ModifiedById = host.ModifiedById,
                ModifiedTime = host.ModifiedTime
            };

            // The three update actions all pass false as the second argument.
            Service.HostUpdate(hostEntity, false);
        }

        [HttpPost("hostcomputer")]
        public void UpdateHostComputer([FromQuery] HostComputer host)
        {
            // This differs from Update only in its subtype and its two extra computer fields.
            var hostEntity = new Gizmo.DAL.Entities.HostComputer
            {
                Id = host.Id,
                Hostname = host.Hostname,
                MACAddress = host.MACAddress,
                Number = host.Number,
                Name = host.Name,
                HostGroupId = host.HostGroupId,
                State = host.State,
                IconId = host.IconId,
                IsDeleted = host.IsDeleted,
                CreatedById = host.CreatedById,
                CreatedTime = host.CreatedTime,
                ModifiedById = host.ModifiedById,
                ModifiedTime = host.ModifiedTime
            };

            Service.HostUpdate(hostEntity, false);
        }

        [HttpPost("hostendpoint")]
        public void UpdateHostEndpoint([FromQuery] HostEndpoint host)
        {
            var hostEntity = new Gizmo.DAL.Entities.HostEndpoint
            {
                Id = host.Id,
                MaximumUsers = host.MaximumUsers,
                Number = host.Number,
                Name = host.Name,
                HostGroupId = host.HostGroupId,
                State = host.State,
                IconId = host.IconId,
                IsDeleted = host.IsDeleted,
                CreatedById = host.CreatedById,
                CreatedTime = host.CreatedTime,
                ModifiedById = host.ModifiedById,
                ModifiedTime = host.ModifiedTime
            };

            Service.HostUpdate(hostEntity, false);
        }

        [HttpDelete("{hostId:int}")]
        public async Task DeleteByIdAync(int hostId)
        {
            // The delete is awaited so that exceptions from HostDeleteAsync surface within this
            // request.
            await Service.HostDeleteAsync(hostId);
        }

        [HttpGet("{hostId:int}/lastuserlogin")]
        public DateTime? GetLastUserLogin(int hostId)
        {
            // The nullable result from Service is returned unchanged, so a null value reaches the
            // client as is.
            return Service.GetLastHostUserLogin(hostId);
        }

        [HttpGet("{hostId:int}/lastuserlogout")]
        public DateTime? GetLastUserLogout(int hostId)
        {
            return Service.GetLastHostUserLogout(hostId);
        }

        [HttpPost("{hostId:int}/lock/{locked:bool}")]
        public void SetLockState(int hostId, bool locked)
        {
            // The bool route constraint only matches values that parse as a boolean, such as true
            // or false. Any other segment fails to match the route, and the action is never
            // reached.
            Service.HostSetLockState(hostId, locked);
        }

        [HttpPost("{hostId:int}/orderstate/{inOrder:bool}")]
        public void SetOrderState(int hostId, bool inOrder)
        {
            // Like SetLockState, this forwards the route id and flag to Service without reading or
            // converting the host.
            Service.HostSetOrderState(hostId, inOrder);
        }

        #endregion
    }
}
