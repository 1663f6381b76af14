/*
 * Implements the host part of IHostService on the partial Service class. The existence checks
 * delegate to GetHostByName and GetHostById and treat a null result as absent. GetHosts projects
 * each host row, with its subnet, group and power settings, into HRHost objects in a single query.
 * HostSendMessageToMonitoring wraps text in a messaging HostCommand and passes it to
 * HostSendCommand.
 */
using ServerService.DTO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ServerService
{
    partial class Service : IHostService
    {


        public bool HostIsExists(string hostName)
        {
            return GetHostByName(hostName) != null;
        }

        public bool HostIsExists(int hostId)
        {
            return GetHostById(hostId) != null;
        }

        public IEnumerable<HRHost> GetHosts()
        {
            // The projection below runs against the context returned by GetDbContext.
            var db = GetDbContext;

            var query = from h in db.Hosts
                        select new HRHost
                        {
                            // RowId repeats Id, and both row flags are always false here.
                            // PowerOptions is parsed case-sensitively from the stored
                            // available-options text when power settings exist and is left at its
                            // default otherwise. Enum.Parse throws on text that is not a
                            // PowerOptions name or number.
                            RowId = h.Id,
                            IsCurrentDeviceRow = false,
                            IsFastLogonRow = false,
                            PowerOptions = h.PowerSettings.Value == null ? default : Enum.Parse<PowerOptions>(h.PowerSettings.Value.PowerOptionsAvailable),
                            AllowManualNetRequest = h.AllowManualNetRequest,
                            AllowOvertime = h.AllowOvertime,
                            AllowRemoteStart = h.AllowRemoteStart,
                            AllowReservations = h.AllowReservations,
                            AllowSwitchOffOnly = h.AllowSwitchOffOnly,
                            BackColor = h.BackColor,
                            BelongsToAutoGenGroup = h.BelongsToAutoGenGroup,
                            Id = h.Id,
                            IpAddress = h.IpAddress,
                            MacAddress = h.MacAddress,
                            Name = h.Name,
                            SortOrder = h.SortOrder,
                            SubnetId = h.SubnetId,
                            SubnetName = h.Subnet.Name!,
                            SubnetIp = h.Subnet.IpAddress!,
                            Units = h.Units,
                            DisallowShift = h.DisallowShift,
                            HostGroupId = h.HostGroupId,
                            PriceCoeficient = (decimal)h.PriceCoeficient,
                            NotifyRegisterLogon = h.NotifyRegisterLogon,
                            IsAllowedBillPrinting = h.IsAllowedBillPrinting,
                            IsProlongAllowed = h.IsProlongAllowed,
                            IsModeChangeAllowed = h.IsModeChangeAllowed,
                            ClientVersion = h.ClientVersion,
                            RemoteIp = h.RemoteIp,
                            RestartOnException = h.RestartOnException,
                            IsRemoteView = h.IsRemoteView,
                            State = h.State,
                            HostGroupName = h.HostGroup.HostGroupName,
                            Disallowed = h.Disallow,
                            IsOnline = h.IsOnline,
                            MemoryAvailable = h.MemoryAvailable,
                            MemoryTotal = h.MemoryTotal,
                            HardDriveUsage = h.PhysicalDriveLoad,
                            HardDriveAvailable = h.PhysicalDriveAvailable,
                            HardDriveTotal = h.PhysicalDriveTotal,
                            CpuCoreLoadUsage = h.CpuCoreLoad,
                            CpuCoresCount = h.CpuCores,
                            CpuUsage = h.CpuLoad,
                            OperationSystemVersion = h.OperationSystemVersion,
                            OperationSystemPlatform = h.OperationSystemPlatform,
                            HDMILauncherStatus = h.HDMILauncherStatus,
                            HDMIAudioRedirectStatus = h.HDMIRedirectStatus,
                            HDMILauncherStatusUpdated = h.HDMILauncherStatusUpdated,
                            HDMIAudioRedirectStatusUpdated = h.HDMIRedirectStatusUpdated
                        };

            // ToList runs the query now, so callers receive a materialized list rather than a
            // deferred query.
            return query.ToList();
        }




        public void HostSendMessageToMonitoring(int hostId, string message)
        {
            // The text travels in Details under the key "message".
            var command = new Gizmo.Web.Api.Model.HostCommand()
            {
                CommandType = Gizmo.Web.Api.Model.HostCommandType.Messaging,
                Details = new Dictionary<string, string> {
                {"message",message }
            }
            };

            // Routing, and any outcome for an unknown hostId, are left to HostSendCommand.
            HostSendCommand(hostId, command);
        }
    }
}
