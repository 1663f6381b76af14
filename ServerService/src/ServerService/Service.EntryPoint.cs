/*
 * Starts the server process and hosts service-level helpers. The static constructor runs first
 * and, only inside a container, resolves the mount and web-root paths and the container id, and
 * can write a default settings file from a connection string. Main then sets the working directory
 * and startup profiling, builds the Serilog logger from command-line options, and refuses to start
 * if the client mutex exists or another server holds the server mutex. It then runs the host until
 * shutdown. Other members forward database contexts, write log traces, and push remaining user
 * time to HDMI devices, both on request and when reading device messages.
 */
using CommandLine;

using Gizmo.Server.Logging;
using Gizmo.Server.Web;

using IntegrationLib;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

using SharedLib;
using SharedLib.Configuration;
using Syncfusion.Licensing;


using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;



using Microsoft.Extensions.Logging;

using HDMIDevice;
using CoreLib.Diagnostics;
using Serilog.Sinks.File;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Microsoft.Extensions.Configuration.UserSecrets;
using CoreLib;
using Gizmo.Server;
using Gizmo.Server.Models;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;

namespace ServerService {
    public partial class Service
	{
		/// <summary>
		/// Static initialisation runs before Main, so any exception thrown here surfaces as a
		/// TypeInitializationException rather than reaching Main's handlers.
		/// </summary>
		static Service()
		{
			if (IS_IN_CONTAINER)
			{
				string mountPoint = Environment.GetEnvironmentVariable("MOUNT_POINT");
				// When MOUNT_POINT is unset, the default mount folder name is combined with the
				// base directory instead.
				MOUNT_PATH = Path.Combine(BASE_DIRECTORY, mountPoint ?? DEFAULT_MOUNT_POINT_NAME);
				WEB_ROOT_PATH = IS_DEBUG_BUILD
					? "/app/wwwroot"
					: ProduceMountBasedPath(WEB_ROOT_FOLDER_NAME);

				string rawContainerId = Environment.GetEnvironmentVariable("CONTAINER_ID");
				if (!String.IsNullOrWhiteSpace(rawContainerId))
				{
					// A CONTAINER_ID that is present but not a valid GUID stops startup; an absent
					// or blank one gets a fresh random GUID, so the id then differs on every
					// start.
					if (!Guid.TryParse(rawContainerId, out CONTAINER_ID))
					{
						throw new ArgumentException("Invalid container id.", "CONTAINER_ID");
					}
				}
				else
				{
					CONTAINER_ID = Guid.NewGuid();
				}

				string connectionString = Environment.GetEnvironmentVariable("CONNECTION_STRING");
				// A settings file is only generated when a connection string is supplied and no
				// file exists yet, so an existing file is never overwritten by this value.
				if (!String.IsNullOrWhiteSpace(connectionString))
				{
					Console.WriteLine("Found connection string value.");

					string configurationFile = Path.Combine(MOUNT_PATH, SETTINGS_CONFIGURATION_FILE_NAME);
					if (File.Exists(configurationFile))
					{
						Console.WriteLine($"Configuration file found at {configurationFile}.");
					}
					else
					{
						Console.WriteLine($"Configuration file not found. Generating a new one.");

						SharedLib.Configuration.ConfigurationRoot configurationDocument = new();
						configurationDocument.SetDefaults();
						configurationDocument.Service.Database.DbConnectionString = connectionString;
						// The generated document keeps all defaults except the database section,
						// which takes the supplied connection string and database type.
						configurationDocument.Service.Database.DbType = DatabaseType.Oracle;

						using FileStream fileStream = new(configurationFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
						// FileMode.OpenOrCreate does not truncate, so the length is reset to make
						// the JSON start from an empty file.
						fileStream.SetLength(0);
						using StreamWriter streamWriter = new(fileStream);
						using JsonTextWriter jsonWriter = new(streamWriter);
						JsonSerializer jsonSerializer = new()
						{
							Formatting = Newtonsoft.Json.Formatting.Indented,
							DefaultValueHandling = DefaultValueHandling.Include,
							NullValueHandling = NullValueHandling.Ignore
						};
						jsonSerializer.Serialize(jsonWriter, configurationDocument);
					}
				}
			}
		}

		public static async Task Main(string[] args)
		{
			try
			{
				Stopwatch startupStopWatch = new();
				startupStopWatch.Start();

				// Set before anything else, so relative paths used later resolve against the base
				// directory and not the launching directory.
				Directory.SetCurrentDirectory(BASE_DIRECTORY);

				if (Environment.ProcessorCount > 1)
				{
					// Multicore JIT profiling is only enabled with more than one processor; the
					// profile is stored under the mount path.
					ProfileOptimization.SetProfileRoot(MOUNT_PATH);
					ProfileOptimization.StartProfile("Startup.Profile");
				}

				System.AppContext.SetSwitch("Switch.System.Runtime.Serialization.SerializationGuard.AllowAssembliesFromByteArrays", true);

				// The switch lets the minimum level be changed after the logger exists; it starts
				// at Verbose in debug builds and Information otherwise, and a command-line level
				// replaces it.
				LoggingLevelSwitch loggerMinimumConfiguration = new(
					IS_DEBUG_BUILD ? LogEventLevel.Verbose : LogEventLevel.Information);
				var loggerConfiguration = new LoggerConfiguration()
					.MinimumLevel.ControlledBy(loggerMinimumConfiguration)

					.Enrich.FromLogContext()
					.Enrich.With(new BuildTypeEnricher())
					.Enrich.With(new AssemblyVersionEnricher())
					.Enrich.With(new AssemblyFileVersionEnricher());

				// In process that is not windows service, by default turn on console logging. 
				Parser parser = new(cfg => cfg.IgnoreUnknownArguments = true);
				// Sinks are added inside WithParsed, which only runs when parsing succeeds, and
				// the logger is created after parsing so those sinks are included.
				ParserResult<CommandLineOption> commandLineParseResult = parser
					.ParseArguments<CommandLineOption>(args)
					.WithParsed(options =>
				{
					if (INTERACTIVE_PROCESS || (options.LogToConsole && INTERACTIVE_PROCESS))
					{
						Console.OutputEncoding = System.Text.Encoding.Default;
						loggerConfiguration.WriteTo.Console(
							outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
					}

					if (!String.IsNullOrWhiteSpace(options.LogFileName))
					{
						loggerConfiguration.WriteTo.File
							(new JsonFormatter(), options.LogFileName, fileSizeLimitBytes: MAX_LOG_FILE_SIZE, rollOnFileSizeLimit: true, retainedFileCountLimit: MAX_LOG_RETAIN_FILES);
					}

					if (options.LogLevel != null)
					{
						loggerMinimumConfiguration.MinimumLevel = options.LogLevel.Value;
					}
				});
	
				Log.Logger = loggerConfiguration.CreateLogger();

				try
				{
					// Outside debug builds, an existing client mutex means the client runs on this
					// machine, and startup is refused.
					if (!IS_DEBUG_BUILD && Mutex.TryOpenExisting(CLIENT_MUTEX_NAME, out var _))
                    {
						throw new Exception("Gizmo Client instance is running on this machine.");
					}

					// Register Sync license used to generate PDF reports
					try
					{
						SyncfusionLicenseProvider.RegisterLicense("SYNCFUSION_LICENSE_KEY");
						HttpContextIdentityProvider.Current = new HttpPrincipalProvider();
					}
					catch
					{
						throw;
					}

					bool isServerMutexCreated;
					using Mutex serverMutex = new(true, SERVER_MUTEX_NAME, out isServerMutexCreated);
					{
						try
						{
							// Ownership is held either by creating the mutex or by an immediate
							// zero-timeout wait; if another process holds it, the wait fails and
							// startup is refused.
							if (isServerMutexCreated || serverMutex.WaitOne(TimeSpan.Zero, true))
							{
								using IHost host = CreateHostBuilder(args).Build();

								Log.Logger.Information("Gizmo server is starting.");
								await host.StartAsync();
								startupStopWatch.Stop();

								Log.Logger.Information("Gizmo server started after {Elapsed}.", startupStopWatch.Elapsed);

								// Blocks until the host is asked to stop; the mutex stays owned
								// for the whole run because its using scope encloses this call.
								await host.WaitForShutdownAsync();
							}
							else
							{
								throw new Exception("Another server instance is already running on this machine.");
							}
						}
						catch
						{
							throw;
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation ends the process quietly without a fatal log entry.
					return;
				}
				catch (Exception ex)
				{
					Log.Logger.Fatal(ex, "Fatal error occured, application cannot continue.");
					// In an interactive console, the process waits for Enter so the fatal message
					// stays visible.
					if (INTERACTIVE_PROCESS)
					{
						Console.ReadLine();
					}
				}
			}
			catch (Exception ex)
			{
				// Reached for failures outside the inner handler, including those raised while
				// configuring logging before a logger exists.
				CoreProcess.CrashExitCurrent(ex);
			}
		}

		private bool IsNotificationRegistered<T>() =>
			IsNotificationRegistered(typeof(T));
		private bool IsNotificationRegistered(Type type) =>
				NotifyTypes.Contains(type);
		private void RegisterNotification<T>() =>
			RegisterNotification(typeof(T));

		/// <summary>
		/// Adds a type at most once, so calling it repeatedly for the same type leaves one entry.
		/// </summary>
		public void RegisterNotification(Type type)
		{
			if (!NotifyTypes.Contains(type))
			{
				NotifyTypes.Add(type);
			}
		}

		/// <summary>
		/// Explicit interface implementations forward to the public methods, which delegate to
		/// _dbContextProvider.
		/// </summary>
		Gizmo.DAL.IGizmoDBContext IGizmoDbContextProvider.GetDbContext()
		{
			return GetDbContext();
		}

		Gizmo.DAL.IGizmoDBContext IGizmoDbContextProvider.GetDbNonProxyContext()
		{
			return GetDbNonProxyContext();
		}

		public Gizmo.DAL.Contexts.DefaultDbContext GetDbContext()
		{
			return _dbContextProvider.GetDbContext();
		}

		public Gizmo.DAL.Contexts.DefaultDbContext GetDbNonProxyContext()
		{
			return _dbContextProvider.GetDbNonProxyContext();
		}

		public void TraceMessage(string message, string? exceptionMessage = null,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "",
			[CallerLineNumber] int sourceLineNumber = 0)
		{
			// With no exception message, the text is logged at trace level; otherwise the message
			// is wrapped in a new Exception and logged as an error.
			if (exceptionMessage == null)
			{
				Logger.LogTrace(message);
			}
			else
			{
				Logger.LogError(new Exception(exceptionMessage), message);
			}
		}

		public void TraceException(Exception ex,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "",
			[CallerLineNumber] int sourceLineNumber = 0)
		{
			Logger.LogError(ex, "Exception occured.");
		}

		public void SetHostDevicesTime(int hostId, int? excludeUserId = null, bool addCurrentMinute = false)
		{
			// Blocks the calling thread on the async version; errors are already caught and logged
			// there, so none propagate here.
			SetHostDevicesTimeAsync(hostId, excludeUserId, addCurrentMinute).GetAwaiter().GetResult();
        }

        public async Task SetHostDevicesTimeAsync(int hostId, int? excludeUserId = null, bool addCurrentMinute = false)
		{
			try
			{
				var currentHostDevice = await GetDeviceWithHosts(hostId);
				if (currentHostDevice != null)
				{
					int maxTime = 0;

					// One extra minute is added when a user is excluded or addCurrentMinute is
					// set.
					var extraMinutes = excludeUserId.HasValue || addCurrentMinute ? 1 : 0;

					var userIds = currentHostDevice.Users
						.Where(a => excludeUserId == null || a != excludeUserId)
						.ToList();

					foreach (var userId in userIds)
					{
						// The value is in whole billing cycles, truncated toward zero. With a
						// 60-second cycle, 150 credited seconds gives 2, plus 1 extra gives 3; the
						// largest value across users is sent.
						var balance = UserBalanceGet(userId);
						if (balance.AvailableCreditedTime.HasValue)
						{
							maxTime = Math.Max(maxTime,
								(int)(((double)balance.AvailableCreditedTime.Value) / BILL_CYCLE_SECONDS) +
								extraMinutes);
						}
						else
						{
							// A user with no credited-time limit makes the whole device value -1
							// and stops the loop; with no users at all, 0 is sent.
							maxTime = -1; break;
						}
					}

					await HDMIDeviceMessageExchangeService.SendMessageAsync(currentHostDevice.UniqueDeviceId, new DeviceStateMessage
					{
						TotalTime = maxTime
					}, CancellationToken.None);

					Logger.LogTrace("Device: {deviceId} time {maxTime}", currentHostDevice.UniqueDeviceId, maxTime);
				}
			}
			catch (Exception ex)
			{
				TraceException(ex);
			}
		}

		private async Task HDMIDeviceOutputReadAsync(CancellationToken ct)
		{
			try
			{
				// Runs until the token is cancelled or another exception ends reading; after such
				// an exception, no more device messages are processed.
				while (true)
				{
					var messageDescriptor = await HDMIDeviceMessageExchangeService.Output.Reader.ReadAsync(ct);
					Logger.LogInformation("Read device message Device Id: {did} Id: {id} Correlantion Id: {correlation}", messageDescriptor.DeviceId, messageDescriptor.Message.Id, messageDescriptor.Message.CorrelationId);
					// Only Read requests are answered; other message types are logged and skipped.
					if (messageDescriptor.Message.Type == global::HDMIDevice.DeviceMessageType.Read)
					{
						int totalTime = 0;
						try
						{
							// A device that is not found is answered with 0 instead of ending the
							// loop.
							totalTime = await DeviceGetTotalTimeAsync(messageDescriptor.DeviceId, ct);
						}
						catch (EntityNotFoundException)
						{
						}

						await HDMIDeviceMessageExchangeService.SendMessageAsync(messageDescriptor.DeviceId, new DeviceStateMessage
						{
							TotalTime = totalTime
						}, ct);

						Logger.LogTrace("Device: {deviceId} time {totalTime}", messageDescriptor.DeviceId, totalTime);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, $"Failed reading from input channel.");
			}
		}
	}
}
