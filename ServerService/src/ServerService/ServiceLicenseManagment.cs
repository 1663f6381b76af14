/*
 * Manages the license client id and stores the licence returned by activation. The client id is
 * created once and persisted in the configuration. The activation response is decrypted with the
 * key constant converted from hex, its JSON is read for the licence string, and that string is
 * written to the configured licence file path.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using System;
using System.Threading.Tasks;
using static ServerService.Sys;

namespace ServerService
{
    public partial class Service : ILicenseManagmentService
    {
        public Task<string> GetOrCreateClientIdAsync()
        {
            return Task.Run(() =>
            {
                var id = ApplicationConfiguration.GetValue(LICENSE_CLIENT_ID);
                if (string.IsNullOrWhiteSpace(id))
                {
                    // A blank or missing id is replaced by a new GUID and stored, so later calls
                    // return the same id.
                    id = Guid.NewGuid().ToString();
                    ApplicationConfiguration.SetValue(LICENSE_CLIENT_ID, id);
                }

                return id;

            });
        }

        public Task SetLicenseActivationResultAsync(string activationServerResponse)
        {
            return Task.Run(() =>
            {
                try
                {
                    var key = ActivationResponseEncryptionKey.KEY.HexToByteArray();
                    var jsonResult = activationServerResponse.DecryptAsByteArray(key);
                    var licenseString = jsonResult.GetDeserializedJsonObject().Data.LicenseString;
                    var filePath = ApplicationConfiguration.GetValue(LICENSE_FILE_PATH);
                    System.IO.File.WriteAllText(filePath, licenseString);
                }
                catch (Exception e)
                {
                    // A failure in decryption, deserializing or writing is rethrown as a plain
                    // Exception. Its message holds the original message and stack trace as text.
                    throw new Exception($"Exception while SetLicenseActivationResultAsync. Message:{e.Message} StackTrace: {e.StackTrace}");
                }
            });
        }
    }
}
