using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.DataProtection;
using SharedLib;

namespace ServerService
{
    public partial class Service
    {
        private SettingsEncryption _settingsEncryption;

        /// <summary>
        /// Encrypts the secrets the configuration file keeps (the subscription password); its keys
        /// are kept in the data folder.
        /// </summary>
        private SettingsEncryption Encryption => _settingsEncryption ??= new SettingsEncryption(
            DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(SETTINGS_DATA_PATH, "keys"))).CreateProtector("ServerService.Configuration"));

        private sealed class SettingsEncryption
        {
            private readonly IDataProtector _protector;

            public SettingsEncryption(IDataProtector protector) => _protector = protector;

            public string Encrypt(string value) => string.IsNullOrEmpty(value) ? value : _protector.Protect(value);

            public string Decrypt(string value) => string.IsNullOrEmpty(value) ? value : _protector.Unprotect(value);
        }

        /// <summary>
        /// Sends the waiting line of a host group again after the balance of a user waiting in it,
        /// or playing in it, changed.
        /// </summary>
        private Task HandleWaitersForGroup(DefaultDbContext cx, int hostGroupId)
        {
            try
            {
                RaiseWaitingLineEvent(hostGroupId, cx);
            }
            catch (Exception ex)
            {
                TraceException(ex, nameof(HandleWaitersForGroup));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A session created on a host of a host group redeems the place its user holds in that
        /// group's waiting line, if the user waits there.
        /// </summary>
        private void ReservationSessionCreate(int sessionId, int hostGroupId)
        {
            using var cx = GetDbNonProxyContext();
            int userId = cx.Sessions.Where(session => session.Id == sessionId).Select(session => session.UserId).Single();
            if (cx.Set<HostGroupWaitingLineEntry>().Any(entry => entry.UserId == userId && entry.HostGroupId == hostGroupId && entry.State == WaitingLineState.Waiting))
                WaitingLineRemoveUser(userId, hostGroupId, false, cx, true);
        }
    }
}
