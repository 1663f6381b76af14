/*
 * Reserves license keys for executables on behalf of client connections and verifies the server's
 * own subscription license. TryReserve reads an executable's license profiles and, under
 * LICENSE_OP_LOCK, picks free keys and records them in LicenseKeyStates and in Reservations, keyed
 * by dispatcher and then by reservation id. It also subscribes to the dispatcher's
 * ConnectionStateChanged, so a disconnect releases every reservation of that dispatcher through
 * TryRelease, which undoes both records. VerifySubscriptionAsync, first run by
 * SubscriptionInitializeAsync, fetches authorization data online and falls back to the cached
 * license file when no authorization verdict was received. It then checks the RSA signature before
 * replacing License.
 */
using Gizmo.Server.Exceptions;
using Gizmo.Server.Models;
using Gizmo.License;
using Gizmo.Web.Api.Models;
using IntegrationLib;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharedLib;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using TransformLib.Encryption;

namespace ServerService
{
    // Service_License_Management
    public partial class Service
    {

        #region License Functions

        #region Reservations

        /// <summary>
        ///     Attempt to reserve licenses for a specified executable.
        /// </summary>
        /// <param name="executableId">identifier of the Executable whose reservation is being requested.</param>
        /// <param name="dispatcher">message dispatcher of the connection from which this request is being sent.</param>
        /// <param name="reservation">
        ///     If reservation attempt is successful, this will be set to a valid <see cref="LicenseReservation" />
        ///     object.
        /// </param>
        /// <returns>True if license reservation completed successfully. False otherwise.</returns>
        public bool TryReserve(int executableId, IMessageDispatcher dispatcher, out LicenseReservation? reservation)
        {
            // A LicenseResevationException is logged as a warning and any other exception as an
            // error; both paths end with reservation null and a false result.
            try
            {
                // Assigned first so that every exit leaves reservation null, including the early
                // false return for an executable without licenses.
                reservation = null;

                if (dispatcher == null)
                {
                    throw new LicenseResevationException($"Null dispatcher specified.");
                }
                using var context = this.GetDbNonProxyContext();

                // The AsNoTracking projection loads only the reservation type, captions and
                // license profile ids in one query. SingleOrDefault gives null when no AppExe
                // matches and throws if more than one does.
                var agg = context.AppExes.AsNoTracking().Where(appExe => appExe.Id == executableId).Select(appExe => new
                {
                    reservationType = appExe.ReservationType,
                    caption = appExe.Caption,
                    title = appExe.App.Title,
                    licenses = appExe.Licenses.Select(license => new { name = license.License.Name, licenseId = license.LicenseId }).ToList()
                }).SingleOrDefault();

                if (agg == null)
                {
                    throw new LicenseResevationException($"Specified {nameof(executableId)} ({executableId}) not found.");
                }

                // An executable with no license profiles needs no reservation, so false is
                // returned without logging a warning.
                if (agg.licenses.Count <= 0)
                {
                    return false;
                }

                // The lock spans key selection, recording in LicenseKeyStates and insertion into
                // Reservations, so these steps can't interleave with another reservation or
                // release.
                lock (LICENSE_OP_LOCK)
                {
                    var host = this.HostComputerGet(dispatcher);
                    var licenses = new Dictionary<int, IApplicationLicense>();
                    foreach (var license in agg.licenses)
                    {
                        // With Any, a profile without a free key is skipped unless it is the last
                        // one, and the first key found ends the loop. With All, any profile
                        // without a free key aborts. Example: Any with profiles A and B, A
                        // exhausted and B free, reserves one key from B; All in the same case
                        // throws at A.
                        bool isLastLicense = agg.licenses.IndexOf(license) == agg.licenses.Count - 1;
                        var licenseId = license.licenseId;
                        // host?.Id is null when no host computer is found for the dispatcher, and
                        // the reservation then records HostId 0.
                        IApplicationLicense? available = GetNextFreeLicense(licenseId, host?.Id, context);
                        if (available != null)
                        {
                            available.LicenseProfileName = license.name;
                            // The dictionary is keyed by license profile id, so each profile
                            // contributes at most one key to a reservation.
                            licenses.Add(license.licenseId, available);
                            if (agg.reservationType == LicenseReservationType.Any)
                            {
                                break;
                            }
                        }
                        else if (isLastLicense || agg.reservationType == LicenseReservationType.All)
                        {
                            // Throwing here needs no cleanup, because keys picked so far are only
                            // recorded in LicenseKeyStates after the loop completes.
                            throw new LicenseResevationException($"License maximum reached for {license.name}.");
                        }
                    }


                    foreach (var i in licenses)
                    {
                        // LicenseKeyStates maps a license profile id to the set of key IDs
                        // currently reserved. GetOrAdd creates the empty set the first time a
                        // profile is reserved.
                        var keys = LicenseKeyStates.GetOrAdd(i.Key, new HashSet<int>());
                        keys.Add(i.Value.ID);
                    }

                    var reservationId = this.ReservationId;
                    reservation = new(reservationId, licenses, dispatcher)
                    {
                        Application = agg.title,
                        Executable = agg.caption,
                        HostId = host?.Id ?? 0,
                    };

                    // The first reservation for a dispatcher creates its inner map and subscribes
                    // the disconnect handler. TryRelease removes both when the map empties, so the
                    // handler is attached once per dispatcher holding reservations.
                    if (!this.Reservations.ContainsKey(dispatcher))
                    {
                        this.Reservations.Add(dispatcher, new());
                        dispatcher.ConnectionStateChanged += this.OnConnectionStateChanged;
                    }
                    this.Reservations[dispatcher].Add(reservationId, reservation);
                }

                // Raised after the lock is released; false marks a new reservation, while
                // TryRelease passes true.
                this.RaiseLicenseReservationChange(new(reservation, false));
                foreach (var license in reservation.Licenses.Values)
                {
                    try
                    {
                        // The return value is ignored; user stays null when no session user is
                        // found. The per-key try/catch keeps a tracing failure from turning a
                        // completed reservation into a false result.
                        TryGetCurrentSessionUser(dispatcher, out var user);

                        this.TraceMessage($"Reserved license key for User:{user?.Username ?? "Unknown user"} Host:{dispatcher?.Hostname ?? "Unknown Host"} Key ID:{license.ID}");
                    }
                    catch (Exception ex)
                    {
                        this.TraceException(ex);
                    }
                }
                return true;

            }
            catch (LicenseResevationException ex)
            {
                this.LogAddWarning(ex.Message, LogCategories.License);
            }
            catch (Exception ex)
            {
                this.LogAddError($"Could not create license reservation.", ex, LogCategories.License);
            }

            reservation = null;
            return false;
        }

        /// <summary>
        /// Release specified reservation from dispatchers reservation collection.
        /// </summary>
        /// <param name="dispatcher"><see cref="IMessageDispatcher"/> instance whose reservation is to be released.</param>
        /// <param name="reservationId">Reservation identifier to be released.</param>
        /// <returns>True on success. False otherwise.</returns>
        public bool TryRelease(IMessageDispatcher dispatcher, int reservationId)
        {
            // An unknown dispatcher or reservation id is raised as a plain exception, logged as an
            // error, and yields false.
            try
            {
                LicenseReservation? reservation;
                lock (LICENSE_OP_LOCK)
                {
                    if (!Reservations.TryGetValue(dispatcher, out var localReservations))
                    {
                        throw new Exception($"Specified dispatcher has no reservations.");
                    }
                    if (!localReservations.TryGetValue(reservationId, out reservation))
                    {
                        throw new Exception($"License reservation not found.");
                    }

                    foreach (var i in reservation.Licenses)
                    {
                        // Each reserved key ID is removed from its profile's set. GetOrAdd creates
                        // an empty set if the profile has none, and the removal then changes
                        // nothing.
                        var keys = LicenseKeyStates.GetOrAdd(i.Key, new HashSet<int>());
                        keys.Remove(i.Value.ID);
                    }

                    localReservations.Remove(reservationId);

                    // After the dispatcher's last reservation is released, its entry and handler
                    // are removed; a later TryReserve adds both again.
                    if (localReservations.Count <= 0)
                    {
                        dispatcher.ConnectionStateChanged -= this.OnConnectionStateChanged;
                        Reservations.Remove(dispatcher);
                    }
                }

                // Like TryReserve, the change event and trace lines come after the lock is
                // released, with true marking a release.
                this.RaiseLicenseReservationChange(new(reservation, true));
                foreach (var license in reservation.Licenses.Values)
                {
                    try
                    {
                        TryGetCurrentSessionUser(dispatcher, out var user);

                        this.TraceMessage($"Released license key for User:{user?.Username ?? "Unknown user"} Host:{dispatcher?.Hostname ?? "Unknown Host"} Key ID:{license.ID}");
                    }
                    catch (Exception ex)
                    {
                        this.TraceException(ex);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.LogAddError($"Could not release license reservation.", ex, LogCategories.License);
            }

            return false;
        }

        /// <summary>
        /// Get collection of reserved license keys.
        /// </summary>
        /// <returns><see cref="IEnumerable{LicenseKeyReservationInfo}"/>.</returns>
        public IEnumerable<LicenseKeyReservationInfo> LicenseKeyReservationGet()
        {
            // Flattens dispatcher, reservation and key into one info per reserved key. Example: a
            // dispatcher with two reservations holding one and two keys yields three entries. The
            // query is deferred and takes no lock, so it reads Reservations when the caller
            // enumerates it.
            return Reservations.SelectMany(dispatcherMap =>
            {
                return dispatcherMap.Value.SelectMany(reservation =>
                {
                    return reservation.Value.Licenses.Select(license =>
                    {
                        var info = new LicenseKeyReservationInfo()
                        {
                            LicenseKeyId = license.Value.ID,
                            LicenseKey = license.Value.Key.ToString(),
                            Executable = reservation.Value.Executable,
                            Application = reservation.Value.Application,
                            ReservationId = reservation.Value.Id,
                            HostId = reservation.Value.HostId,
                            Hostname = dispatcherMap.Key.Hostname,
                        };

                        // When no session user is found for the connection, UserId and Username
                        // keep their default values.
                        if (TryGetCurrentSessionUser(dispatcherMap.Key, out var user))
                        {
                            info.UserId = user.Id;
                            info.Username = user.Username;
                        }

                        return info;
                    });
                });
            });
        }


        /// <summary>
        /// Get collection of license reservations.
        /// </summary>
        /// <returns><see cref="IEnumerable{LicenseReservation}"/>.</returns>
        public IEnumerable<LicenseReservation> LicenseReservationGet()
        {
            // ToList materializes the reservations when called, unlike LicenseKeyReservationGet,
            // which stays lazy; neither takes LICENSE_OP_LOCK.
            return Reservations.Values.SelectMany(r => r.Values).ToList();

        }

        /// <summary>
        /// Subscribed by TryReserve for each dispatcher holding reservations; only transitions to
        /// disconnected are acted on.
        /// </summary>
        private void OnConnectionStateChanged(object sender, DispatcherStateEventArgs args)
        {
            if (args.IsConnected)
            {
                return;
            }


            if (sender is IMessageDispatcher dispatcher)
            {
                lock (LICENSE_OP_LOCK)
                {
                    if (Reservations.TryGetValue(dispatcher, out var reservations))
                    {
                        // The keys are copied to a list because TryRelease removes entries from
                        // this map during the loop. TryRelease takes LICENSE_OP_LOCK again, which
                        // C# lock allows on the thread that already holds it. The last release
                        // also removes the dispatcher and unsubscribes this handler.
                        foreach (var i in reservations.Keys.ToList())
                        {
                            this.TryRelease(dispatcher, i);
                        }
                        return;
                    }

                }
            }
        }
        #endregion



        #region Subscription

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public License License
        {
            // A default License is created lazily on first read when none has been assigned.
            get => this.license ??= new();
            private set => this.license = value;
        }


        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public SubscriptionInfo Subscription => this.subscriptionInfo;

        /// <summary>
        /// Logs under the Subscription category; VerifySubscriptionAsync passes only the message,
        /// so no exception detail is recorded from there.
        /// </summary>
        private void OnValidateSubscriptionFailed(string errorMessage, Exception? ex = null)
        {
            var d = $"License authorization failure. Reason:{errorMessage}";

            this.LogAddError(d, ex, LogCategories.Subscription);
        }
        /// <summary>
        /// Any existing timer is disposed before a new one is created, which starts with due time 0
        /// so the connection check runs immediately and then every
        /// WEB_EVENT_CONNECTION_CHECK_PERIOD. Verification is awaited before the settings change
        /// handler is attached.
        /// </summary>
        private async Task SubscriptionInitializeAsync(CancellationToken ct = default)
        {
            WEB_EVENT_CONNECTION_TIMER?.Dispose();
            WEB_EVENT_CONNECTION_TIMER = new(this.OnWebEventConnectionTimerCallBack, null, 0, WEB_EVENT_CONNECTION_CHECK_PERIOD);

            await this.VerifySubscriptionAsync(ct);

            SettingsChange += OnServiceSettingsChange;
        }

        /// <summary>
        /// Each step has its own try/catch, so a failure disposing the timer still lets the
        /// connection stop be requested. The StopAsync task is not awaited here.
        /// </summary>
        private void SubscriptionDeinitializeAsync(CancellationToken ct = default)
        {
            try
            {
                WEB_EVENT_CONNECTION_TIMER?.Dispose();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to dispose web events timer in subscription deinitialization function.");
            }

            try
            {
                this.webEventsConnection?.StopAsync(ct);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to stop web events connection in subscription deinitialization function.");
            }
        }

        #endregion
        private async Task VerifySubscriptionAsync(CancellationToken ct = default)
        {

            // WaitAsync with a zero timeout returns false at once when another verification holds
            // the semaphore, so overlapping calls are skipped rather than queued. Release in
            // finally runs only when it was acquired.
            if (await SUBSCRIPTION_OPERATION_LOCK.WaitAsync(TimeSpan.Zero, ct))
            {
                try
                {
                    var publicKey = SETTINGS_PUBLIC_KEY;
                    if (string.IsNullOrWhiteSpace(publicKey))
                    {
                        throw new ArgumentException("Invalid public key specified in application configuration.", nameof(publicKey));
                    }

                    var loadedFromDisk = false;
                    byte[]? licenseData = null;

                    var hardwareId = this.HardwareId;

                    bool unauthorized = false;
                    bool invalidHardwareId = false;
                    bool invalidSubscriptionData = false;
                    // The flags record which authorization verdict was received. Token network
                    // errors and all other exceptions leave them false, which permits the cached
                    // file fallback below.
                    try
                    {
                        var customerToken = await this.CustomerTokenGetAsync(false, ct);

                        byte[]? authorizationDataBuffer = null;

                        // An InvalidToken answer requests a fresh customer token (argument true)
                        // and repeats the authorization; any other code is rethrown to the catches
                        // below.
                        var retry = false;
                        do
                        {
                            try
                            {
                                retry = false;
                                authorizationDataBuffer = await this.AuthorizeHardwareIdAsync(customerToken.Token, hardwareId, ct);
                            }
                            catch (SubscriptionAuthException authEx)
                            {
                                if (authEx.Code == SubscriptionAuthCode.InvalidToken)
                                {
                                    customerToken = await this.CustomerTokenGetAsync(true, ct);
                                    retry = true;
                                }
                                else
                                {
                                    throw;
                                }
                            }

                        } while (retry);

                        // The response is decoded with System.Text.Encoding.Default. The merged
                        // license buffer is written to SETTINGS_LICNESE_FILE_PATH, which is the
                        // file read back when online authorization can't complete.
                        var authorizationData = JsonConvert.DeserializeObject<AuthorizationData>(System.Text.Encoding.Default.GetString(authorizationDataBuffer));

                        licenseData = authorizationData.License.GetMergedBuffer();
                        System.IO.File.WriteAllBytes(SETTINGS_LICNESE_FILE_PATH, licenseData);
                    }
                    catch (TokenException tokenEx)
                    {
                        // A network failure while getting the token leaves unauthorized false, so
                        // the cached file can still be used; any other token error counts as
                        // unauthorized.
                        if (tokenEx.Code != TokenErrorCodes.NetworkError)
                        {
                            unauthorized = true;
                        }
                    }
                    catch (SubscriptionAuthException authEx)
                    {
                        switch (authEx.Code)
                        {
                            case SubscriptionAuthCode.InvalidHardwareId:
                                {
                                    invalidHardwareId = true;
                                    break;
                                }
                            case SubscriptionAuthCode.SubscriptionExpired:
                            case SubscriptionAuthCode.DisabledSubscription:
                                {
                                    invalidSubscriptionData = true;
                                    break;
                                }
                            default:
                                {
                                    unauthorized = true;
                                    break;
                                }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Example: with the service unreachable, no flag is set, the cached file is
                    // read and loadedFromDisk is true. If the file doesn't exist, licenseData
                    // stays null and the exception below is logged.
                    if (licenseData == null)
                    {
                        if (!(unauthorized || invalidHardwareId || invalidSubscriptionData))
                        {
                            licenseData = System.IO.File.Exists(SETTINGS_LICNESE_FILE_PATH) ? System.IO.File.ReadAllBytes(SETTINGS_LICNESE_FILE_PATH) : null;
                            loadedFromDisk = true;
                        }
                        else
                        {
                            // Only one catch runs per attempt, so at most one flag is set. License
                            // becomes the matching status object, and the exception that follows
                            // leaves that value in place.
                            if (unauthorized)
                            {
                                this.License = License.Unauthorized();
                            }

                            if (invalidHardwareId)
                            {
                                this.License = License.InvalidHardwareId();
                            }

                            if (invalidSubscriptionData)
                            {
                                this.License = License.InvalidSubscriptionData();
                            }
                        }
                    }

                    if (licenseData == null)
                    {
                        throw new Exception(Messages.LICENSE_DATA_NOT_FOUND);
                    }

                    byte[]? licenseObjectData = null;
                    var newVersion = false;
                    License? license = null;

                    // The buffer holds object data followed by a signature: 256 bytes for V2 and
                    // 128 for V1. V2 parsing is tried first, and any exception falls back to V1.
                    // Example: a 1,280-byte buffer gives 1,024 data bytes for V2 or 1,152 for V1.
                    // FromV1 receives the whole buffer, while its signature check uses the
                    // truncated data.
                    try
                    {
                        licenseObjectData = new byte[licenseData.Length - 256];
                        Array.Copy(licenseData, licenseObjectData, licenseObjectData.Length);
                        license = License.FromV2(licenseObjectData, loadedFromDisk);
                        newVersion = true;
                    }
                    catch
                    {
                        licenseObjectData = new byte[licenseData.Length - 128];
                        Array.Copy(licenseData, licenseObjectData, licenseObjectData.Length);
                        license = License.FromV1(licenseData, loadedFromDisk);
                    }


                    var licenseValid = false;
                    // The signature is the bytes after the object data. V2 is checked against
                    // SETTINGS_PUBLIC_KEY_V2 and V1 against the configured public key.
                    if (newVersion)
                    {
                        var signature = new byte[256];
                        Array.Copy(licenseData, licenseObjectData.Length, signature, 0, signature.Length);

                        licenseValid = RsaEncryption.VerifyV2(licenseObjectData, signature, SETTINGS_PUBLIC_KEY_V2);
                    }
                    else
                    {
                        var signature = new byte[128];
                        Array.Copy(licenseData, licenseObjectData.Length, signature, 0, signature.Length);


                        licenseValid = RsaEncryption.Verify(licenseObjectData, signature, publicKey);
                    }

                    // License is replaced only after the signature checks out and Validate returns
                    // without throwing; otherwise the previous value remains.
                    if (licenseValid)
                    {
                        license.Validate(loadedFromDisk);
                        this.License = license;
                    }
                    else
                    {
                        throw new Exception(Messages.LICENSE_DATA_INVALID);
                    }
                }

                catch (Exception ex)
                {
                    // Missing data, bad signatures, validation errors and configuration errors all
                    // end here and are logged by message only.
                    this.OnValidateSubscriptionFailed(ex.Message);
                }
                finally
                {
                    SUBSCRIPTION_OPERATION_LOCK.Release();
                }
            }
        }

        #endregion

    }
}
