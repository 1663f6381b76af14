using Gizmo.PointOfService;
using Gizmo.PointOfService.Devices.FiscalPrinters;
using Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers;
using Gizmo.PointOfService.Models;
using Gizmo.Web.Api.Kkt;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

/// <summary>
/// Starts the companion: reads the settings file (companion.json next to the program, or the path
/// given as --settings), sets up the configured fiscal printer and connects to the server.
/// </summary>
public static class Program
{
    public static Task Main(string[] args) => CreateHost(args).RunAsync();

    public static IHost CreateHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = ProcessConstants.BaseDirectory });

        // The settings path is read before the JSON file is added, so only sources already present
        // (command line, environment) can give it. A relative path resolves against the working
        // directory.
        var settingsFile = builder.Configuration["settings"] ?? Path.Combine(ProcessConstants.BaseDirectory, "companion.json");
        // The command line is added again after the file so its values override the file's;
        // optional: false makes a missing settings file stop start-up.
        builder.Configuration.AddJsonFile(Path.GetFullPath(settingsFile), optional: false).AddCommandLine(args);

        builder.Services.AddWindowsService();
        builder.Services.Configure<CompanionConfig>(builder.Configuration.GetSection("Companion"));
        builder.Services.Configure<FiscalPrinterConfig>(builder.Configuration.GetSection("FiscalPrinter"));
        builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<DefaultRequestHandler>());
        AddFiscalPrinter(builder.Services, builder.Configuration);
        builder.Services.AddHostedService<CompanionHubClient>();

        return builder.Build();
    }

    /// <summary>
    /// Registers the printer named by FiscalPrinter:PrinterType as the IPOSFiscalPrinter the
    /// handlers use; one instance serves every command.
    /// </summary>
    private static void AddFiscalPrinter(IServiceCollection services, IConfiguration configuration)
    {
        // Read straight from configuration because options are not built yet during registration;
        // a missing section falls back to Kkm.
        switch (configuration.GetSection("FiscalPrinter").Get<FiscalPrinterConfig>()?.PrinterType ?? FiscalPrinterType.Kkm)
        {
            case FiscalPrinterType.Atol:
                services.AddSingleton<AtolFiscalPrinterDriver>();
                services.AddSingleton<IPOSFiscalPrinter, AtolFiscalPrinter>();
                break;
            case FiscalPrinterType.Shtrih:
                services.Configure<ShtrihConnectionOptions>(configuration.GetSection("Shtrih"));
                services.AddSingleton<ShtrihFiscalPrinterDriver>();
                services.AddSingleton<IPOSFiscalPrinter, ShtrihFiscalPrinter>();
                break;
            default:
                var kkmSection = configuration.GetSection("KkmServer");
                services.Configure<KkmServerOptions>(kkmSection);
                // The URL is read once, when the client is first resolved, and defaults to the
                // local address below when KkmServer:Url is missing.
                services.AddSingleton<IKkmServerClient>(sp => new KkmServerClient(
                    sp.GetRequiredService<ILogger<KkmServerClient>>(),
                    new HttpClient { BaseAddress = new Uri(kkmSection.Get<KkmServerOptions>()?.Url ?? "http://127.0.0.1:5893/") }));
                services.AddSingleton<IPOSFiscalPrinter, KkmFiscalPrinter>();
                break;
        }
    }
}
