/*
 * Resolves the group settings for a client session, builds the on-disk paths for user data,
 * default files and personal files, and reports the installer files found on disk along with their
 * versions and raw bytes. It also writes zipped backups, prunes old backups, lists existing
 * backups and loads client options. The backup path works in a fixed order: BackupAsync calls
 * ExecuteBackupAsync, which serializes runs through _backupOpLock and checks DbInitialized.
 * ExecuteBackupAsync names the zip with a minute-stamped pattern, and GetBackupFiles parses that
 * same pattern back when BackupAsync prunes down to BackupConfiguration.MaxFiles. GetBackupPath
 * supplies the folder to both writing and listing.
 */
#define ADVANCED_PROFILE
#define SEPARATED_SERVICE_BASE
#define SERVER_MANAGED_CONFIGURATION

#define ENFORCE_SSL_ON_WEB

#define MODERN_AUTHENTICATION_ENABLED

#define STORE
#define USAGE_DATA_SEPARATION
#define OPERATION_FORCE_SHUTDOWN
#define OPERATION_WEB_SERVICES
#define PAYMENT_CASH_DROP

#define APPLY_SKINS

#define PAYPAL
#define STRIPE
#define ORGANIZATION_PROFILE
#define BUSINESS_PACKAGE
#define ENHANCED_BUSINESS_PACKAGE

#define CUSTOMER_PORTAL
#define MODERN_ACL

#define AVA_RESERVATION
#define PRODUCT_MANAGEMENT
#define OPERATION_WEEKDAY_TIMES
#define COMPANION_INFO
#define TIME_CARD_OPTIONS
#define SHOP_UPSELLS
#define SHOP_AGE_RESTRICTIONS

#define ENABLE_ACTIVATION_ON_INSTALLED

#define SEGREGATED
#define SORTED_FALLBACK

#define ANALYZE_56b497a3f8c042cd8ad257ca9c41bb97
#define ANALYZE_af7fdfd3915f4a788114bdab11ff7ce1
#define ANALYZE_a1469715354c48099c999e3f625a3555
#define ANALYZE_8a25b7b13d8d435e82e397f01387d363
#define ANALYZE_af7fdfd3915f4a788114bdab11ff7ce1
#define ANALYZE_220097dc993c4a3c942454f2d3fffb68
#define ANALYZE_bfd1835a2f9b404c872be2217db43f34
#define ANALYZE_bc4067de76a44c1c9633e2720fb4d086
#define ANALYZE_3b974a3dd5e4476e8946aaaf58ed28c3
#define ANALYZE_a1469715354c48099c999e3f625a3555
#define ANALYZE_bc4067de76a44c1c9633e2720fb4d086
#define ANALYZE_8a25b7b13d8d435e82e397f01387d363
#define ANALYZE_56b497a3f8c042cd8ad257ca9c41bb97

using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using SharedLib;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using System;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        #region #pragma warning disable 1591 // Missing XML comment for publicly visible type or member

        /// <inheritdoc />
        public GroupConfiguration GetGroupConfiguration(IMessageDispatcher dispatcher)
        {
            // Guards the dispatcher before it is used for the host and session lookups below.
            dispatcher.ThrowDispatcherNull();
            HostComputer host = HostComputerGet(dispatcher);
            // The bool result is ignored; when there is no session user, member is expected to be
            // null, which leaves userGroup null below.
            TryGetCurrentSessionUser(dispatcher, out UserMember member);
            UserGroup userGroup = member != null ? UserGroupGet(member.UserGroupId) : null;
            HostGroup hostGroup = host.HostGroupId != null ? HostGroupGet((int)host.HostGroupId) : null;
            // Zero stands for "no group" in the returned configuration, both here and for the user
            // group on the next line.
            int hostGroupId = hostGroup != null ? hostGroup.Id : 0;
            int userGroupId = userGroup != null ? userGroup.Id : 0;
            // The result is true when there is no user group, or when the user group lacks the
            // GroupInscensitiveData flag; a user group carrying that flag yields false.
            bool groupInsensitiveGrid = userGroup != null ? !userGroup.Options.HasFlag(UserGroupOptionType.GroupInscensitiveData) : true;
            int appGroupId = 0;
            int securityProfileId = 0;
            // A user group wins only for the item whose override flag it sets; otherwise the host
            // group's value is used, and a null ID becomes 0. Example: the user group overrides
            // application groups with AppGroupId 5 but not the security profile, and the host
            // group has AppGroupId 3 and SecurityProfileId 7; the result is appGroupId 5 and
            // securityProfileId 7.
            if (hostGroup != null || userGroup != null)
            {
                if (userGroup != null && userGroup.Overrides.HasFlag(GroupOverrides.OverrideApplicationGroups))
                {
                    appGroupId = userGroup.AppGroupId ?? 0;
                }
                else if (hostGroup != null)
                {
                    appGroupId = hostGroup.AppGroupId ?? 0;
                }
                if (userGroup != null && userGroup.Overrides.HasFlag(GroupOverrides.OverrideSecurityProfile))
                {
                    securityProfileId = userGroup.SecurityProfileId ?? 0;
                }
                else if (hostGroup != null) { securityProfileId = hostGroup.SecurityProfileId ?? 0; }
            }
            // Arguments go in constructor order: host group, user group, app group, security
            // profile, then the grid flag.
            return new GroupConfiguration(hostGroupId, userGroupId, appGroupId, securityProfileId, groupInsensitiveGrid);
        }

        /// <summary>
        /// A blank name throws instead of returning false, so callers must check the name first.
        /// </summary>
        private bool SkinExist(string skinName)
        {
            if (string.IsNullOrWhiteSpace(skinName))
                throw new ArgumentNullException(nameof(skinName));

            // The skin name is combined under SETTINGS_SKINS_FOLDER_PATH as one folder segment.
            string skinPath = Path.Combine(SETTINGS_SKINS_FOLDER_PATH, skinName);
            // A skin counts as existing only when its folder has config.xml or
            // config.json.
            return Directory.Exists(skinPath)
                && (File.Exists(Path.Combine(skinPath, "config.xml"))
                || File.Exists(Path.Combine(skinPath, "config.json")));
        }

        ///<inheritdoc/>
        public string GetUserHomePath(string userName, string pathSuffix = "Documents", bool pathOnly = false)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentNullException(nameof(userName), "Username cannot be null or empty.");

            // With pathOnly true, neither this call nor the suffix check below touches the disk,
            // so the path is only computed.
            string userPath = GetUserBaseFolderPath(userName, pathOnly);

            // With the default suffix the result is <users folder>\<userName>\Documents; a null
            // suffix makes Path.Combine throw.
            string documents = Path.Combine(userPath, pathSuffix);
            // Only the suffix folder is created here; the base and user folders are created inside
            // GetUserBaseFolderPath under the same pathOnly rule.
            if (!pathOnly && !Directory.Exists(documents))
            {
                Directory.CreateDirectory(documents);
            }

            return documents;
        }

        private string GetUserBaseFolderPath(string userName, bool pathOnly = false)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentNullException(nameof(userName), "Username cannot be null or empty.");

            // A blank configured value falls back to "UserData".
            string usersPath = Configuration.Service.FileSystem.UsersDataPath;
            if (string.IsNullOrWhiteSpace(usersPath))
            {
                usersPath = "UserData";
            }
            // Environment variables such as %ProgramData% are expanded before the rooted check, so
            // an expanded absolute path is used as is.
            usersPath = Environment.ExpandEnvironmentVariables(usersPath);

            // A relative path is resolved against MOUNT_PATH; "UserData" becomes
            // MOUNT_PATH\UserData.
            if (!Path.IsPathRooted(usersPath))
                usersPath = Path.Combine(MOUNT_PATH, usersPath);

            // Without pathOnly, both the shared users folder and the per-user folder are created
            // on demand, so callers can write into the result at once.
            if (!pathOnly && !Directory.Exists(usersPath))
            {
                Directory.CreateDirectory(usersPath);
            }


            string userPath = Path.Combine(usersPath, userName);
            if (!pathOnly && !Directory.Exists(userPath))
            {
                Directory.CreateDirectory(userPath);
            }

            return userPath;
        }

        ///<inheritdoc/>
        public string GetPersonalFilePath(string userName, int profileId)
        {
            if (string.IsNullOrWhiteSpace(userName))
                throw new ArgumentNullException(nameof(userName), "Username cannot be null or empty.");

            // An unknown profile ID throws ArgumentException rather than returning a path.
            PersonalFile personalFile = PersonalFileGet(profileId);
            if(personalFile == null)
                throw new ArgumentException("Personal user file not found.", nameof(profileId));

            // pathOnly is left false here, so the user's base folder is always created.
            string userPath = GetUserBaseFolderPath(userName);

            // The result is <user
            // folder>\<SETTINGS_USER_PROFILE_PREFIX>\<Name><SETTINGS_PERSONAL_FILE_EXTENSION>; the
            // file itself is not created or checked.
            string fullPath = Path.Combine(userPath, Path.Combine(SETTINGS_USER_PROFILE_PREFIX, personalFile.Name + SETTINGS_PERSONAL_FILE_EXTENSION));
            // The parent is taken from the full path, so any folder segments inside the prefix or
            // the file name are created as well.
            string parentFolder = Path.GetDirectoryName(fullPath);

            if (!Directory.Exists(parentFolder))
            {
                Directory.CreateDirectory(parentFolder);
            }
            return fullPath;
        }


        ///<inheritdoc/>
        public string GetDefaultPersonalFilePath(int profileId)
        {
            PersonalFile personalFile = PersonalFileGet(profileId);
            if (personalFile == null)
                throw new ArgumentException("Personal user file not found.", nameof(profileId));

            // Same resolution rules as the users folder: a blank value means "Defaults", variables
            // are expanded, and a relative path goes under MOUNT_PATH.
            string defaultsPath = Configuration.Service.FileSystem.DefaultsUserDataPath;
            if (string.IsNullOrWhiteSpace(defaultsPath))
            {
                defaultsPath = "Defaults";
            }
            defaultsPath = Environment.ExpandEnvironmentVariables(defaultsPath);

            if (!Path.IsPathRooted(defaultsPath))
                defaultsPath = Path.Combine(MOUNT_PATH, defaultsPath);

            // Only the defaults folder itself is created; there is no per-user level here and no
            // check that the file exists.
            if (!Directory.Exists(defaultsPath))
            {
                Directory.CreateDirectory(defaultsPath);
            }

            string fullPath = Path.Combine(defaultsPath, personalFile.Name + SETTINGS_PERSONAL_FILE_EXTENSION);
            return fullPath;
        }

        ///<inheritdoc/>
        public bool TryGetClientModuleInfo(out ModuleInfo info)
        {
            info = null;
            // Returns true whenever the installer file exists, even if its version cannot be read;
            // in that case info.Version stays null.
            if (File.Exists(LOCAL_CLIENT_INSTALLER_PATH))
            {
                info = new ModuleInfo { FullPath = LOCAL_CLIENT_INSTALLER_PATH };
                if (TryGetExecutableFileVersion(LOCAL_CLIENT_INSTALLER_PATH, out Version res))
                {
                    info.Version = res;
                }
                return true;
            }
            return false;
        }

        ///<inheritdoc/>
        public bool TryGetManagerModuleInfo(out ModuleInfo info)
        {
            info = null;
            // Same rules as the client installer: true when the file exists, and Version is set
            // only when it can be read.
            if (File.Exists(LOCAL_MANAGER_INSTALLER_PATH))
            {
                info = new ModuleInfo { FullPath = LOCAL_MANAGER_INSTALLER_PATH };
                if (TryGetExecutableFileVersion(LOCAL_MANAGER_INSTALLER_PATH, out Version res))
                {
                    info.Version = res;
                }
                return true;
            }
            return false;
        }

        ///<inheritdoc/>
        public bool TryGetCompanionInfo(out ModuleInfo info)
        {
            info = null;
            // Unlike the client and manager variants, any exception here is logged and turned into
            // a false result.
            try
            {
                if (File.Exists(LOCAL_COMPANION_INSTALLER_PATH))
                {
                    info = new ModuleInfo { FullPath = LOCAL_COMPANION_INSTALLER_PATH };
                    if (TryGetExecutableFileVersion(LOCAL_COMPANION_INSTALLER_PATH, out Version res))
                    {
                        info.Version = res;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed obtaining companion version.");
            }
            return false;
        }

        ///<inheritdoc/>
        public bool TryGetServerModuleInfo(out ModuleInfo info)
        {
            // This always succeeds and sets no FullPath; the version comes from the running
            // module, and new Version throws if that string is malformed.
            info = new ModuleInfo
            {
                Version = new Version(Module.ModuleVersion)
            };
            return true;
        }

        ///<inheritdoc/>
        public byte[] TryGetClientModuleData()
        {
            // A missing installer yields null, not an empty array, and the whole file is read into
            // memory.
            if (File.Exists(LOCAL_CLIENT_INSTALLER_PATH))
            {
                return File.ReadAllBytes(LOCAL_CLIENT_INSTALLER_PATH);
            }
            return null;
        }

        ///<inheritdoc/>
        public byte[] TryGetManagerModuleData()
        {
            // Same contract as the client installer data: null when the file is missing.
            if (File.Exists(LOCAL_MANAGER_INSTALLER_PATH))
            {
                return File.ReadAllBytes(LOCAL_MANAGER_INSTALLER_PATH);
            }
            return null;
        }

        ///<inheritdoc/>
        public byte[] TryGetCompanionModuleData()
        {
            // Same contract as the other installer data methods: null when the file is missing.
            if (File.Exists(LOCAL_COMPANION_INSTALLER_PATH))
            {
                return File.ReadAllBytes(LOCAL_COMPANION_INSTALLER_PATH);
            }
            return null;
        }

        /// <inheritdoc />
        public bool TryGetExecutableFileVersion(string executableFileName, out Version version)
        {
            version = null;
            // Blank names, missing files and extensions other than .exe all return false without
            // logging.
            if (string.IsNullOrWhiteSpace(executableFileName)) { return false; }
            if (!File.Exists(executableFileName))
            { return false; }
            // The extension check ignores case, so "setup.EXE" passes while "setup.msi" does not.
            if (Path.GetExtension(executableFileName).ToLower() != ".exe") { return false; }

            try
            {
                // Blocks on the async cached read, so this method is synchronous for its callers.
                byte[] buffer = FileCacheService.CachedReadFileAsync(executableFileName).GetAwaiter().GetResult();
                string fileVersion = PeFileVersionGet(buffer);
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    version = new Version(fileVersion);
                    return true;
                }

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Could not obtain file version from executable file {fileName}", executableFileName);
            }
            return false;
        }

        #endregion

        /// <inheritdoc/>
        public Task<BackupResult> BackupAsync(CancellationToken ct)
             => BackupAsync(Timeout.InfiniteTimeSpan, ct);

        /// <inheritdoc/>
        public async Task<BackupResult> BackupAsync(TimeSpan waitTime, CancellationToken ct)
        {
            BackupResult result;
            // Any failure inside the backup comes back as a result code, except the container
            // case, which throws before the inner try.
            result = await ExecuteBackupAsync(waitTime, ct);
            if (TraceEnabled) TraceMessage($"Backup executed with {result.Code}");
            // Pruning runs only after a successful backup, so the file just written is counted
            // among those kept.
            if (result.Code == BackupResultCode.OK) {
                int maxCount = BackupConfiguration.MaxFiles;
                // A MaxFiles value of 0 or less disables pruning.
                if (maxCount > 0)
                {
                    var allFiles = GetBackupFiles();
                    if (allFiles.Count > maxCount)
                    {
                        int remainingCount = allFiles.Count - maxCount;
                        // Files are sorted newest first, and Skip(maxCount) yields the older ones
                        // beyond the limit; these are the files deleted. With 7 backups and
                        // MaxFiles 5, the 2 oldest are removed.
                        var filesToKeep = allFiles.OrderByDescending(BACKUP => BACKUP.Date).Skip(maxCount);
                        foreach (var file in filesToKeep)
                        {
                            // A failed delete is logged and the loop moves on, and the backup
                            // result stays OK.
                            try
                            {
                                File.Delete(file.FileName);
                            }
                            catch(Exception error)
                            {
                                LogAddError("Error while deleting old backup file: " + error.Message, LogCategories.System);
                            }
                        }
                    }
                }
            }
            return result;
        }

         private async Task<BackupResult> ExecuteBackupAsync(TimeSpan waitTime, CancellationToken ct = default)
        {
            // This throws before the lock is taken, so the exception reaches the caller of
            // BackupAsync and is not turned into a result.
            if (IS_IN_CONTAINER)
            {
                throw new NotSupportedException();
            }

            //Waits for backups in progress
            bool locked = await _backupOpLock.WaitAsync(waitTime, ct);
            // If the wait times out, the method returns TIMEOUT without releasing the lock; a
            // cancelled wait throws out of WaitAsync.
            if (locked)
            {
                try
                {
                    // Returning inside the try still runs the finally, so the lock is released for
                    // NOTREADY too.
                    if (!DbInitialized)
                    {
                        return new BackupResult(BackupResultCode.NOTREADY);
                    }
                    string BACKUP_DIR = GetBackupPath();
                    // The database is first dumped to a randomly named file under the Windows temp
                    // folder and then copied into the zip.
                    string windir = Environment.ExpandEnvironmentVariables("%SystemRoot%\\Temp");
                    string TEMP_FILE_NAME = Path.Combine(windir, Path.GetRandomFileName());
                    try
                    {
                        await Database.BackupAsync(TEMP_FILE_NAME, ct);
                        if (!Directory.Exists(BACKUP_DIR))
                        {
                            Directory.CreateDirectory(BACKUP_DIR);
                        }
                        string databaseName = Database.DatabaseName;
                        // Local time at minute resolution; two backups in the same minute map to
                        // the same file name, and the later one replaces the earlier.
                        DateTime time = DateTime.Now;
                        // Produces BACKUP_yyyy_MM_dd_HH_mm.GBK.ZIP with two-digit month, day, hour
                        // and minute; GetBackupFiles depends on exactly this layout to parse the
                        // date back.
                        string backupFileName = String.Format("BACKUP_{0}_{1}_{2}_{3}_{4}.GBK.ZIP", time.Year, time.Month.ToString("00"), time.Day.ToString("00"), time.Hour.ToString("00"), time.Minute.ToString("00"));
                        string backupFile = Path.Combine(BACKUP_DIR, backupFileName);
                        using (FileStream fileStream = new FileStream(backupFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                        {
                            // OpenOrCreate keeps the old content, so the file is truncated before
                            // the zip is written.
                            fileStream.SetLength(0);
                            using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipOutStream = new(fileStream))
                            {
                                // Entries are written in this order: database.bak, the
                                // configuration file, templates/, the options tree, then info.
                                ICSharpCode.SharpZipLib.Zip.ZipEntry databaseEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("database.bak")
                                {
                                    IsUnicodeText = true
                                };
                                zipOutStream.PutNextEntry(databaseEntry);
                                using (System.IO.FileStream databaseReader = new System.IO.FileStream(TEMP_FILE_NAME, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                {
                                    // The temp dump is streamed through a 64 KiB buffer instead of
                                    // being loaded whole.
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(databaseReader, zipOutStream, new byte[65536]);
                                }


                                // The configuration file is optional; without it the archive
                                // simply has no such entry.
                                if (System.IO.File.Exists(SETTINGS_CONFIGURATION_FILE_PATH))
                                {
                                    ICSharpCode.SharpZipLib.Zip.ZipEntry configurationEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(SETTINGS_CONFIGURATION_FILE_NAME)
                                    {
                                        IsUnicodeText = true
                                    };
                                    zipOutStream.PutNextEntry(configurationEntry);
                                    byte[] configurationContent = System.IO.File.ReadAllBytes(SETTINGS_CONFIGURATION_FILE_PATH);
                                    zipOutStream.Write(configurationContent, 0, configurationContent.Length);
                                }

                                //Save Templates
                                string templatesFolder = SETTINGS_TEMPLATES_FOLDER_PATH;
                                if (System.IO.Directory.Exists(templatesFolder))
                                {
                                    // Only top-level template files are included, and each is
                                    // stored flat under templates/.
                                    string[] templateFiles = System.IO.Directory.GetFiles(templatesFolder);
                                    foreach (string templateFile in templateFiles)
                                    {
                                        string file = System.IO.Path.GetFileName(templateFile);
                                        ICSharpCode.SharpZipLib.Zip.ZipEntry templateEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("templates/" + file)
                                        {
                                            IsUnicodeText = true
                                        };
                                        zipOutStream.PutNextEntry(templateEntry);
                                        byte[] templatesrContent = System.IO.File.ReadAllBytes(templateFile);
                                        zipOutStream.Write(templatesrContent, 0, templatesrContent.Length);

                                    }
                                }

                                //Save options folder
                                string optionsFolder = SETTINGS_OPTIONS_FOLDER_PATH;
                                if (System.IO.Directory.Exists(optionsFolder))
                                {
                                    // The options folder is taken recursively, so nested folders
                                    // keep their structure in the archive.
                                    string[] templateFiles = System.IO.Directory.GetFiles(optionsFolder, "*", SearchOption.AllDirectories);
                                    foreach (string templateFile in templateFiles)
                                    {
                                        // The entry name is the path relative to the options
                                        // folder with forward slashes. For folder C:\data\options
                                        // and file C:\data\options\skin\4\options.json it becomes
                                        // "/skin/4/options.json", appended to OPTIONS_FOLDER_NAME.
                                        string file = templateFile.Substring(optionsFolder.Length).Replace("\\", "/");
                                        ICSharpCode.SharpZipLib.Zip.ZipEntry log = new ICSharpCode.SharpZipLib.Zip.ZipEntry(OPTIONS_FOLDER_NAME + file)
                                        {
                                            IsUnicodeText = true
                                        };
                                        zipOutStream.PutNextEntry(log);
                                        byte[] content = System.IO.File.ReadAllBytes(templateFile);
                                        zipOutStream.Write(content, 0, content.Length);

                                    }
                                }

                                // The info entry records the database name and backup time as JSON
                                // encoded in UTF-16 (Encoding.Unicode).
                                BackupInfo _backupInfo = new BackupInfo
                                {
                                    DatabaseName = databaseName,
                                    Time = time
                                };
                                string _backupInfoRaw = Newtonsoft.Json.JsonConvert.SerializeObject(_backupInfo);
                                byte[] _backupInfoData = System.Text.Encoding.Unicode.GetBytes(_backupInfoRaw);
                                ICSharpCode.SharpZipLib.Zip.ZipEntry infoEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("info")
                                {
                                    IsUnicodeText = true
                                };
                                zipOutStream.PutNextEntry(infoEntry);
                                zipOutStream.Write(_backupInfoData, 0, _backupInfoData.Length);

                            }//End Using Output Stream
                        }//End Using File Stream
                        // The return runs after both using blocks dispose, which completes the zip
                        // before the path is reported.
                        return new BackupResult(backupFile, BackupResultCode.OK);
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // The temp dump is removed whether the backup succeeded or failed, and
                        // errors during removal are ignored.
                        try
                        {
                            if (File.Exists(TEMP_FILE_NAME))
                            {
                                File.Delete(TEMP_FILE_NAME);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Every exception from the backup body, including cancellation during the
                    // database dump, becomes a failed result after logging.
                    LogAddError("Error while taking backup: " + ex.Message, LogCategories.System);
                    return new BackupResult(ex);
                }
                finally
                {
                    // This is reached only after the lock was acquired, so each successful
                    // WaitAsync is matched by exactly one Release.
                    _backupOpLock.Release();
                }
            }
            // Reached only when the wait for a running backup timed out.
            return new BackupResult(BackupResultCode.TIMEOUT);
        }

        /// <inheritdoc/>
        public string GetBackupPath()
        {
            // A configured folder is returned as is, without expanding variables or resolving it
            // against another root.
            ServiceBackupConfig config = BackupConfiguration;
            if (!string.IsNullOrWhiteSpace(config?.BackupFolder))
            {
                return config.BackupFolder;
            }
            return Path.Combine(SETTINGS_DATA_PATH, "Backup");
        }

        /// <inheritdoc/>
        public System.Collections.Generic.List<BackupFileInfo> GetBackupFiles()
        {
            string BACKUP_DIR = GetBackupPath();
            // A missing folder gives an empty list and is not created here.
            if (!Directory.Exists(BACKUP_DIR))
            {
                return new System.Collections.Generic.List<BackupFileInfo>();
            }
            string DATE_PATTERN = "yyyy_MM_dd_HH_mm";
            // The "*.zip" search is narrowed to names ending in gbk.zip, ignoring case, in the top
            // folder only.
            var result = Directory.GetFiles(BACKUP_DIR, "*.zip", SearchOption.TopDirectoryOnly)
                .Where(file => file.EndsWith("gbk.zip", StringComparison.InvariantCultureIgnoreCase))
                .Select(file =>
                {
                    // "BACKUP_yyyy_MM_dd_HH_mm.GBK.ZIP" loses ".ZIP" here and ".GBK" on the next
                    // step, which leaves the prefix and the timestamp.
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (name.EndsWith(".gbk", StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = Path.GetFileNameWithoutExtension(name);
                    }
                    // Everything after the first underscore must match DATE_PATTERN exactly; a
                    // name with any other tail is dropped.
                    int splitter = name.IndexOf('_');
                    if (splitter != -1)
                    {
                        name = name.Substring(splitter + 1); //BACKUP_yyyy_MM_dd_HH_mm, skip splitter size
                        if (DateTime.TryParseExact(name, DATE_PATTERN, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTime))
                        {
                            return new BackupFileInfo()
                            {
                                FileName = file,
                                Date = dateTime
                            };
                        }
                    }
                    // Unparseable files are filtered out, so they never appear in listings and are
                    // never pruned by BackupAsync; the list keeps directory order.
                    return null;
                })
                .Where(x => x != null)
                .ToList();
            return result;
        }

        internal static string ProduceMountBasedPath(params string[] args)
        {
            // The segments are tried under MOUNT_PATH first.
            string path = Path.Combine(new string[] { MOUNT_PATH }.Union(args).ToArray());
            FileInfo fileInfo = new FileInfo(path);
            // FileInfo.Exists is false for folders, so a folder counts only when its attributes
            // equal Directory exactly; a path that does not exist has different attributes and
            // falls through.
            if (fileInfo.Exists == true || fileInfo.Attributes == FileAttributes.Directory)
            {
                return path;
            }

            // The BASE_DIRECTORY path is returned without checking that it exists.
            path = Path.Combine(new string[] { BASE_DIRECTORY }.Union(args).ToArray());
            return path;
        }

        ///<inheritdoc/>
        public async Task<Gizmo.Client.ClientOptions> ClientOptionsGetAsync(int? hostId, System.Threading.CancellationToken cancellationToken = default)
        {

            Gizmo.Client.ClientOptions result = null;

            // IF THERE IS HOST ID, TRY TO LOAD GROUP OPTIONS FIRST
            if (System.IO.Directory.Exists(SETTINGS_OPTIONS_FOLDER) && hostId is not null)
            {
                int? hostGroupId = null;


                using (var cx = GetDbNonProxyContext())
                {
                    // SingleOrDefault gives null both for an unknown host and for a host with no
                    // group, and both skip to the defaults.
                    hostGroupId = await cx.HostComputers.Where(host => host.Id == hostId.Value).Select(host => host.HostGroupId).SingleOrDefaultAsync();
                }

                if (hostGroupId is not null)
                {
                    // For host group 4 this is SETTINGS_OPTIONS_FOLDER\skin\4\options.json.
                    string groupOptionsPath = Path.Combine(SETTINGS_OPTIONS_FOLDER, "skin", hostGroupId.Value.ToString(), "options.json");
                    // CONTINUE TO DEFAULT OPTIONS - NO GROUP OPTIONS
                    if (System.IO.File.Exists(groupOptionsPath))
                    {

                        try
                        {
                            // FileShare.Read lets other readers open the same file at the same
                            // time.
                            using (FileStream optionsSetream = new(groupOptionsPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                result = await System.Text.Json.JsonSerializer.DeserializeAsync<Gizmo.Client.ClientOptions>(optionsSetream, cancellationToken: cancellationToken);
                            }
                        }
                        catch (System.Text.Json.JsonException parseError)
                        {
                            // Read or parse errors are logged and leave result null, so the
                            // default file is tried next.
                            Logger.LogError(parseError, $"Could not deserialize host group based client options file.");
                        }
                        catch (Exception error)
                        {
                            Logger.LogError(error, $"Could not read host group based client options file.");
                        }
                    }
                }
            }

            // FALL BACK TO DEFAULT OPTIONS
            if (result is null)
            {
                // Also used when SETTINGS_OPTIONS_FOLDER is missing or no host ID was given, since
                // those skip the group lookup.
                string defaultOptionsFilePath = Path.Combine(SETTINGS_OPTIONS_FOLDER, "skin", "options.json");
                // IS HOST ID IS FOUND BUT IN NO GROUP, THEN TRY TO LOAD DEFAULTS
                if (System.IO.File.Exists(defaultOptionsFilePath))
                {
                    try
                    {


                        // A JSON "null" document also leaves result null and falls through to new
                        // default values.
                        using (FileStream optionsSetream = new(defaultOptionsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            result = await System.Text.Json.JsonSerializer.DeserializeAsync<Gizmo.Client.ClientOptions>(optionsSetream, cancellationToken: cancellationToken);
                        }
                    }
                    catch (System.Text.Json.JsonException parseError)
                    {
                        Logger.LogError(parseError, $"Could not deserialize client options file.");
                    }
                    catch (Exception error)
                    {
                        Logger.LogError(error, $"Could not read client options file.");
                    }
                }
            }
            // FALL BACK TO DEFAULT VALUES
            if (result is null)
            {
                result = new Gizmo.Client.ClientOptions();
            }

            // Reservation login block settings from the server configuration overwrite whatever
            // the options file held.
            var reservationConfig = Configuration?.Global?.Reservation;
            if (reservationConfig != null)
            {
                result.Reservations.LoginBlockTime = reservationConfig.LoginBlockTime;
                result.Reservations.LoginUnblockTime = reservationConfig.LoginUnblockTime;
                result.Reservations.EnableLoginBlock = reservationConfig.EnableLoginBlock;
                result.Reservations.EnableLoginUnblock = reservationConfig.EnableLoginUnblock;
            }
            var clientShellConfig = Configuration?.Client?.Shell;
            if(clientShellConfig != null)
            {
                // The language is checked by building a CultureInfo; a name it rejects, such as
                // "xx-invalid", is logged and replaced by "en-us".
                string lang = "en-us";
                if (!string.IsNullOrWhiteSpace(clientShellConfig.Language))
                {
                    try
                    {
                        var culture = new System.Globalization.CultureInfo(clientShellConfig.Language);
                        lang = clientShellConfig.Language;
                    }
                    catch (System.Globalization.CultureNotFoundException ex)
                    {
                        _logger.LogWarning(ex, "Prefered client [{culture}] culture not found.", clientShellConfig.Language);
                    }
                }
                // Set whenever shell settings exist, even with a blank language, in which case
                // "en-us" is used.
                result.ClientInterface.PreferedLanguage = lang;
            }

            //General
            var generalClientConfig = Configuration?.Client?.General;
            if(generalClientConfig != null)
            {
                bool disabledShopTmp = result.Shop.Disabled;
                // The server can only disable the shop: it stays disabled if the file disabled it,
                // and it becomes disabled when ordering is off.
                result.Shop.Disabled = !generalClientConfig.IsOrderingEnabled || disabledShopTmp;
            }

            // Runs last so that it also checks the values set from the server configuration above.
            result.ResetInvalidToDefault();
            return result;
        }

        ///<inheritdoc/>
        public bool DbInitialized { get; protected set; }

        ///<inheritdoc/>
        public Gizmo.DAL.GizmoDatabase Database { get; protected set; }

        private System.Collections.Generic.HashSet<Type> NotifyTypes
        {
            get
            {
                // The set is created on first read, so callers never see null.
                if (notifyTypes == null)
                {
                    notifyTypes = new System.Collections.Generic.HashSet<Type>();
                }
                return notifyTypes;
            }
        }
    }
}
