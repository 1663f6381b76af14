/*
 * Sets up the ASP.NET Core web host in two passes. ConfigureServices registers the services,
 * authentication schemes, authorization policies, localization, Swagger and MVC with MessagePack
 * and JSON formatters, and loads module assemblies from disk as MVC parts with their view folders.
 * Configure then builds the request pipeline, serving hubs, controllers, static files, module and
 * app folders, API docs and raw web sockets. By the ASP.NET Core startup convention,
 * ConfigureServices runs before Configure. Both methods scan the same static folder paths: the
 * module folder is read once for code and views and again for files to serve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using MessagePack.AspNetCoreMvcFormatter;
using MessagePack.Resolvers;
using MessagePack;
using Microsoft.Extensions.Caching.Memory;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.OpenApi.Models;
using Gizmo.Web.Api;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using ServerService;
using System.Security.Claims;
using System.Text.Json.Serialization;
using System.Text;
using BelvaZo.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using HDMIDevice;
using Gizmo.Server.Web;
using Gizmo.Server.Web.MiddleWare;
using Microsoft.AspNetCore.Http.Features;
using System.Reflection;
using SharedLib;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.AspNetCore.Authentication.Cookies;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Json;
using Gizmo.Server.Web.Hubs;
using System.Globalization;
using Gizmo.PaymentProviders;
using Microsoft.AspNetCore.SignalR;
using idunno.Authentication.Basic;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Gizmo.Server.Web.Api.Controllers.Filters;
using Gizmo.SmsProviders;
using ServerService.Services;

namespace Gizmo.Server.Web
    {

    /// <summary>
    /// Startup class for the web host. Its only instance state is the configuration it is given,
    /// while the folder paths and cultures are static and shared by both setup methods.
    /// </summary>
    public class WebStartup
        {
        /// <summary>
        /// Name of the authentication cookie written by the cookie scheme below.
        /// </summary>
        private const string DEFAULT_COOKIE_NAME = "_BASE_AUTH_COOKIE";
        /// <summary>
        /// Claims issuer for the basic and cookie schemes, also used as the contact URL in both
        /// Swagger documents.
        /// </summary>
        private const string DEFAULT_CLAIM_ISSUER = "https://www.vendor.example";
        /// <summary>
        /// Realm sent in the basic authentication challenge.
        /// </summary>
        private const string DEFAULT_REALM = "GizmoServer";
        // Without Service:Web:TokenSecret the tokens are signed with a key made at random for this start only.
        public static readonly string DEFAULT_JWT_SECRET = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Folders under the mount path: each subfolder of webmodules holds one module assembly,
        /// templates holds Razor views found at runtime, and each subfolder of apps holds one
        /// single-page app.
        /// </summary>
        public static readonly string WEB_MODULES_PATH = Path.Combine(Service.MOUNT_PATH, "webmodules");
        public static readonly string WEB_TEMPLATES_PATH = Path.Combine(Service.MOUNT_PATH, "templates");
        public static readonly string WEB_APPS_PATH = Path.Combine(Service.MOUNT_PATH, "apps");

        public static readonly string WEB_MANAGER_PATH = Path.Combine(Service.WEB_ROOT_PATH, "webmanager");
        /// <summary>
        /// Folders under the web root that are served at /assets and /media, and only when they
        /// exist at startup.
        /// </summary>
        public static readonly string WEB_ASSETS_PATH = Path.Combine(Service.WEB_ROOT_PATH, "assets");
        public static readonly string WEB_MEDIA_PATH = Path.Combine(Service.WEB_ROOT_PATH, "media");
        /// <summary>
        /// Cultures accepted for both formatting and UI text. A request asking for any other
        /// culture falls back to the en-US default set in ConfigureServices.
        /// </summary>
        private static readonly List<CultureInfo> SUPPORTED_CULTURES = new List<CultureInfo>() { new CultureInfo("en-US"), new CultureInfo("el-GR"), new CultureInfo("ru-RU"), new CultureInfo("da-DK"), new CultureInfo("es-ES"), new CultureInfo("pt-BR") };

        /// <summary>
        /// Keeps the host configuration, which is read for the token secret and the payment and SMS
        /// provider settings.
        /// </summary>
        public WebStartup(IConfiguration configuration)
            {
            Configuration = configuration;
            }

        private IConfiguration Configuration { get; }

        /// <summary>
        /// Registrations run in order, and several MVC steps below extend the builder b created
        /// here, so later calls add to earlier ones rather than replacing them.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
            {

            services.AddDirectoryBrowser();
            services.AddHttpContextAccessor();
            // Both accessor helpers are registered here and switched on in Configure through
            // UseStaticHttpContext and AddAppAccessor.
            StaticHttpContextExtensions.AddHttpContextAccessor(services);
            HttpAppServicesContext.AddSerivceAccessor(services);
            services.AddCors();
            services.AddSingleton<CompanionHubRequestHandler>();

            // Filters the API controllers name through [ServiceFilter].
            services.AddSingleton<ApiResponseWrapperActionFilter>();
            services.AddSingleton<ApiExceptionFilter>();

            // Online payment and SMS gateways with the options stored for each of them.
            services.AddPaymentProviders();
            services.ConfigurePaymentProviders(Configuration);
            services.AddSmsProviders();
            services.ConfigureSmsProviders(Configuration);

            // Handlers of the raw web sockets mapped in Configure.
            services.TryAddSingleton<ManagerWebSocketHandler>();
            // TryAddSingleton adds a handler only if none is registered yet, so an earlier
            // registration of the same type wins.
            services.TryAddSingleton<ClientWebSocketHandler>();

            // Scheduled database backups and report mails.
            services.AddSingleton<ISheduledTaskProcessorService, DatabaseBackupTaskProcessorService>();
            // Both processors share one service type, so resolving an enumerable of
            // ISheduledTaskProcessorService returns both, in registration order.
            services.AddSingleton<ISheduledTaskProcessorService, ReportMailTaskProcessorService>();
            services.AddHostedService<SchedulerService>();

            // Entity changes of the data context sent as real-time messages.
            services.AddHostedService<Gizmo.Server.Services.EntityEventMessageGeneratorService>();
            services.AddSignalR((options) =>
            {
                // Sends full exception details to hub clients instead of a generic error message.
                options.EnableDetailedErrors = true;
            })
            .AddMessagePackProtocol((options) =>
            {
                // UntrustedData makes the MessagePack reader apply its stricter limits, such as a
                // maximum object depth, to hub messages.
                options.SerializerOptions = MessagePackSerializerOptions.Standard.WithResolver(MessagePack.Resolvers.StandardResolver.Instance).WithSecurity(MessagePackSecurity.UntrustedData);
            })
            .AddJsonProtocol((options) =>
            {
                // The MVC JSON options below get an extension of the same name, so hub JSON and
                // controller JSON are set up alike.
                options.AddConverters();
            }
            );
            services.AddRouting(options =>
            {
                // URLs that the app generates come out in lower case, for example /auth/logout.
                // Incoming URLs still match regardless of case.
                options.LowercaseQueryStrings = true;
                options.LowercaseUrls = true;
            });

            IMvcBuilder b = services.AddControllersWithViews((options) =>
            {
                // Inserted at index 0 so it is asked before the built-in binder providers, and the
                // first provider that returns a binder wins.
                options.ModelBinderProviders.Insert(0, new ModelBinderProvider());
            })
            .AddRazorRuntimeCompilation(opt =>
            {
                // The first provider uses the assembly's default base namespace. The second uses
                // an empty base namespace, so a view can be found by its full embedded resource
                // name.
                var fileProvider = new EmbeddedFileProvider(Assembly.GetExecutingAssembly());
                opt.FileProviders.Add(fileProvider);
                // The default mail templates are rendered by their full resource name.
                opt.FileProviders.Add(new EmbeddedFileProvider(Assembly.GetExecutingAssembly(), string.Empty));
            });

            b.ConfigureApplicationPartManager((partManager) =>
            {
            });

            b.AddMvcOptions((options) =>
            {
                // These formatters are appended after the default JSON ones. MessagePack input is
                // picked by the request content type, and MessagePack output is picked through
                // content negotiation on the Accept header.
                options.InputFormatters.Add(new RawRequestBodyFormatter());
                options.OutputFormatters.Add(new MessagePackOutputFormatter());
                options.InputFormatters.Add(new MessagePackInputFormatter());
            });

            b.AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.AddConverters();
                // Never means null and default values are written out rather than left out.
                options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
            });

            services.AddWebSockets((options) =>
            {
                // The server pings each raw web socket every 5 seconds to keep idle connections
                // open.
                options.KeepAliveInterval = TimeSpan.FromSeconds(5);
            });

            services.AddApiVersioning((options) =>
            {
                // A request that gives no API version is treated as 1.0. ReportApiVersions adds
                // the supported and deprecated versions as response headers.
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.ReportApiVersions = true;
            });

            services.AddSwaggerGen(options =>
            {
                // Puts an action in a Swagger document only when its controller class carries an
                // ApiVersion whose text matches the document name. For example,
                // [ApiVersion("2.0")] gives "v2.0" and appears only in the v2.0 document. Version
                // attributes on the method itself are not read, and controllers with no version
                // attribute appear in no document.
                options.DocInclusionPredicate((docName, apiDesc) =>
                {
                    if (!apiDesc.TryGetMethodInfo(out MethodInfo methodInfo)) return false;

                    var versions = methodInfo.DeclaringType
                        .GetCustomAttributes(true)
                        .OfType<ApiVersionAttribute>()
                        .SelectMany(attr => attr.Versions);


                    var maps = versions.Where(v => $"v{v}" == docName);
                    ApiVersion mapped = maps.FirstOrDefault();
                    return (mapped != null);

                });

                // Document names must follow the "v{version}" form checked by the predicate above,
                // and must match the UI endpoints in Configure.
                options.SwaggerDoc("v1.0", new OpenApiInfo { Version = "v1.0", Description = "Gizmo web api.", Contact = new OpenApiContact() { Url = new Uri(DEFAULT_CLAIM_ISSUER), Name = "ExampleVendor", Email = "support@vendor.example" } });
                options.SwaggerDoc("v2.0", new OpenApiInfo { Version = "v2.0", Description = "Gizmo web api.", Contact = new OpenApiContact() { Url = new Uri(DEFAULT_CLAIM_ISSUER), Name = "ExampleVendor", Email = "support@vendor.example" } });
                options.OperationFilter<RemoveVersionFromParameter>();
                options.DocumentFilter<ReplaceVersionWithExactValueInPath>();

                // Adds the XML documentation files of this assembly and the two model assemblies
                // when they sit beside the binaries. A missing file is skipped, and any error is
                // swallowed, so the docs still build without descriptions.
                try
                    {
                    string xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                    string xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                    if (File.Exists(xmlPath)) options.IncludeXmlComments(xmlPath, true);

                    xmlFile = $"{typeof(UserBalance).Assembly.GetName().Name}.xml";
                    xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                    if (File.Exists(xmlPath)) options.IncludeXmlComments(xmlPath, true);

                    xmlFile = $"{typeof(PaginationCursor).Assembly.GetName().Name}.xml";
                    xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                    if (File.Exists(xmlPath)) options.IncludeXmlComments(xmlPath, true);
                    }
                catch { };

                // Documents PaginationCursor as a plain string instead of an object schema.
                options.MapType<PaginationCursor>(() =>
                {
                    OpenApiSchema openApiSchema = new OpenApiSchema();
                    openApiSchema.Type = typeof(string).Name;
                    openApiSchema.Format = null;
                    return openApiSchema;
                });
            });

            // AddAuthentication("Basic") sets a default scheme, but the later AddAuthentication
            // call sets the defaults to Cookies. Options are applied in registration order, so
            // Cookies stays the default and Basic is used only where it is named.
            services.AddAuthentication("Basic")
                .AddBasic((options) =>
                {
                    options.AllowInsecureProtocol = true;
                    options.Realm = DEFAULT_REALM;
                    options.ClaimsIssuer = DEFAULT_CLAIM_ISSUER;
                    options.Events = new BasicAuthenticationEvents()
                    {
                        OnValidateCredentials = (e) =>
                        {
                            // A new provider is created for each validation. When it returns null,
                            // Success is never called, so the credentials fail and no principal is
                            // set.
                            ServerPrincipalProvider ps = new ServerPrincipalProvider();
                            var res = ps.CreatePrincipal(e.Username, e.Password);
                            if (res != null)
                                {
                                e.Principal = res;
                                e.Success();
                                }
                            return Task.CompletedTask;
                        }
                    };
                });

            // The ?? only replaces a missing setting. A configured value that is blank or
            // whitespace stops startup with the exception below.
            string JWT_TOKEN_SECRET = Configuration["Service:Web:TokenSecret"] ?? DEFAULT_JWT_SECRET;
            if (string.IsNullOrWhiteSpace(JWT_TOKEN_SECRET)) throw new ArgumentNullException(nameof (JWT_TOKEN_SECRET));

            services.AddAuthentication("Bearer").AddJwtBearer((options) =>
            {
                // The key is the UTF-8 bytes of the secret text, not decoded base64. The random
                // default of 32 bytes becomes 44 base64 characters, so the key is 44 bytes long.
                byte[] secretBytes = System.Text.Encoding.UTF8.GetBytes(JWT_TOKEN_SECRET);
                var symmetricSecurityKey = new SymmetricSecurityKey(secretBytes);

                // Only the token's expiry and its signature against this key are checked, not its
                // issuer or audience.
                options.TokenValidationParameters = new TokenValidationParameters()
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = symmetricSecurityKey
                };

                options.Events = new JwtBearerEvents()
                {
                    OnMessageReceived = context =>
                    {
                        // A WebSocket opened by a browser cannot carry an Authorization header, so
                        // the token is taken from the access_token query value, and only for
                        // /api/events. StartsWithSegments matches /api/events and
                        // /api/events/negotiate but not /api/eventsx.
                        var accessToken = context.Request.Query["access_token"];
                        PathString path = context.HttpContext.Request.Path;
                        if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/api/events")) context.Token = accessToken;
                        return Task.CompletedTask;
                    },
                    OnAuthenticationFailed = context =>
                    {
                        // The exact type is compared, so a subclass of
                        // SecurityTokenExpiredException does not match. The header lets a caller
                        // tell an expired token apart from other failures.
                        if (context.Exception.GetType() == typeof(SecurityTokenExpiredException)) context.Response.Headers.Add("Token-Expired", "true");
                        return Task.CompletedTask;
                    },
                    OnForbidden = (context) =>
                    {
                        return Task.CompletedTask;
                    },
                    OnChallenge = (context) =>
                    {
                        return Task.CompletedTask;
                    },
                    OnTokenValidated = (context) =>
                    {
                        return Task.CompletedTask;
                    }
                };
            });

            services.AddAuthentication((opt) =>
            {
                // Endpoints that want Bearer or Basic must name that scheme, because unnamed
                // authentication and challenges go to the cookie scheme.
                opt.DefaultAuthenticateScheme = "Cookies";
                opt.DefaultChallengeScheme = "Cookies";
                opt.DefaultScheme = "Cookies";
            })
            .AddCookie((opt) =>
            {
                opt.AccessDeniedPath = new PathString("/auth/denied");
                opt.LoginPath = new PathString("/auth");
                opt.LogoutPath = new PathString("/auth/logout");
                // An unauthenticated request is redirected to /auth. The ticket lasts 30 minutes,
                // and the handler's default sliding expiration renews it on use.
                opt.ExpireTimeSpan = TimeSpan.FromMinutes(30);
                opt.ClaimsIssuer = DEFAULT_CLAIM_ISSUER;

                // SameAsRequest marks the cookie Secure only on HTTPS requests. IsEssential lets
                // it be written even without cookie consent.
                opt.Cookie = new CookieBuilder()
                {
                    SecurePolicy = CookieSecurePolicy.SameAsRequest,
                    IsEssential = true,
                    Name = DEFAULT_COOKIE_NAME,
                    HttpOnly = false // This is needed so the web application can read the auth cookies
                };
            });

            services.AddAuthorization((o) =>
            {
                // RequireClaim with a value matches only a claim whose value is exactly the text
                // *, not any value. The require-branch policy, by contrast, accepts a branch claim
                // with any value.
                o.AddPolicy("access-reports", e =>
                {
                    e.RequireClaim("Reports", "*");
                });

                o.AddPolicy("access-web-api", e =>
                {
                    e.RequireClaim("WebApi", "*");
                });

                o.AddPolicy("require-branch", e =>
                {
                    e.RequireClaim("branch");
                });
            });

            services.Configure<RequestLocalizationOptions>((options) =>
            {
                // Both lines set en-US as the default culture that requests fall back to.
                options.SetDefaultCulture("en-US");
                options.DefaultRequestCulture = new RequestCulture(new System.Globalization.CultureInfo("en-US"));
                options.SupportedCultures = SUPPORTED_CULTURES;
                options.SupportedUICultures = SUPPORTED_CULTURES;
            });

            services.AddLocalization((options) =>
            {
                options.ResourcesPath = "Resources";
            });

            b
            .AddMvcLocalization()
            .AddDataAnnotationsLocalization((options) =>
            {
                // Validation messages for every model type come from the one shared resource,
                // whatever type they belong to.
                options.DataAnnotationLocalizerProvider = (t, f) => f.Create(typeof(ServerService.SharedResource));
            })
            .AddViewLocalization((options) =>
            {
                options.ResourcesPath = "Resources";
            });

            try
                {
                // Adds the payment providers' assembly as an application part so that its
                // controllers and views are discovered. A failure here is ignored.
                b.AddApplicationPart(typeof(IPaymentProvider).Assembly);
                }
            catch { }

            try
                {
                // A module is a subfolder whose assembly has the folder's own name, for example
                // webmodules/Foo/Foo.dll. Subfolders without that file are skipped.
                if (Directory.Exists(WEB_MODULES_PATH))
                    {
                    var partManager = b.PartManager;
                    var pluginPaths = Directory.GetDirectories(WEB_MODULES_PATH)
                        .Select(DIRECTORY_NAME => new
                        {
                            BasePath = DIRECTORY_NAME,
                            PluginFileName = Path.Combine(DIRECTORY_NAME, Path.GetFileName(DIRECTORY_NAME) + ".dll")
                        })
                        .Where(ENTRY => System.IO.File.Exists(ENTRY.PluginFileName))
                        .Select(ENTRY => new
                        {
                            ENTRY.BasePath,
                            ENTRY.PluginFileName,
                        });

                    foreach (var PLUGIN in pluginPaths)
                        {
                        try
                            {
                            // A FileLoadException is rethrown to the per-module catch below, so
                            // one bad module is logged while the others still load.
                            System.Reflection.Assembly plugin = null;
                            try
                                {
                                plugin = System.Reflection.Assembly.LoadFile(PLUGIN.PluginFileName);
                                }
                            catch (FileLoadException) { throw; }
                            // Adding the assembly's parts to the part manager lets MVC find the
                            // module's controllers and any compiled views.
                            var partFactory = ApplicationPartFactory.GetApplicationPartFactory(plugin);
                            var parts = partFactory.GetApplicationParts(plugin);
                            foreach (var part in parts)
                                {
                                partManager.ApplicationParts.Add(part);
                                }
                            // Related assemblies, such as a separate compiled views assembly, are
                            // added the same way. throwOnError false skips those that cannot be
                            // found.
                            var relatedAssemblyAttributes = RelatedAssemblyAttribute.GetRelatedAssemblies(plugin, throwOnError: false);
                            foreach (var relatedAssembly in relatedAssemblyAttributes)
                                {
                                partFactory = ApplicationPartFactory.GetApplicationPartFactory(relatedAssembly);
                                foreach (var part in partFactory.GetApplicationParts(relatedAssembly))
                                    {
                                    partManager.ApplicationParts.Add(part);
                                    }
                                }
                            // Each call adds one more configure callback, so file providers from
                            // all modules pile up. The callback runs later, when the options are
                            // first resolved, so the folder checks inside happen then rather than
                            // here.
                            b.AddRazorRuntimeCompilation((o) =>
                            {
                                string viewsPath = Path.Combine(PLUGIN.BasePath, "Views");
                                if (Directory.Exists(viewsPath))
                                    {
                                    // For a junction, the root becomes the parent of the
                                    // junction's target. For example, a target of D:\src\Foo\Views
                                    // gives D:\src\Foo as the root.
                                    if (JunctionPoint.Exists(viewsPath))
                                        {
                                        viewsPath = Path.GetDirectoryName(JunctionPoint.GetTarget(viewsPath));
                                        o.FileProviders.Add(new PhysicalFileProvider(viewsPath));
                                        }
                                    else
                                        {
                                        o.FileProviders.Add(new PhysicalFileProvider(viewsPath));
                                        }
                                    }

                                string areasPath = Path.Combine(PLUGIN.BasePath, "Areas");
                                if (Directory.Exists(areasPath))
                                    {
                                    if (JunctionPoint.Exists(areasPath))
                                        {
                                        areasPath = Path.GetDirectoryName(JunctionPoint.GetTarget(areasPath));
                                        o.FileProviders.Add(new PhysicalFileProvider(areasPath));
                                        }
                                    else
                                        {
                                        o.FileProviders.Add(new PhysicalFileProvider(areasPath));
                                        }
                                    }

                            });
                            }
                        catch (Exception ex)
                            {
                            // Logs the failure and moves on to the next module.
                            Service.Current.LogAddError("Could not load web module " + PLUGIN.PluginFileName, ex, LogCategories.Generic);
                            }
                        ;
                        }
                    };
                }
            catch (Exception ex)
                {
                // Covers failures outside any single module, such as not being able to list the
                // module folder.
                ServerService.Service.Current.LogAddError("Could not init web modules.", ex, LogCategories.Generic);
                };

            try
                {
                // Templates copied here while the server runs must be found too.
                Directory.CreateDirectory(WEB_TEMPLATES_PATH);
                if (Directory.Exists(WEB_TEMPLATES_PATH))
                    {
                    // Razor looks up views in the templates folder as well, and the expander below
                    // adds the extra locations it searches.
                    b.AddRazorRuntimeCompilation((options) =>
                    {
                        var fileProvider = new PhysicalFileProvider(WEB_TEMPLATES_PATH);
                        options.FileProviders.Add(fileProvider);
                    });
                    b.AddRazorOptions(options =>
                    {
                        options.ViewLocationExpanders.Add(new ViewLocationExpander());
                    });
                    };
                }
            catch (Exception ex)
                {
                ServerService.Service.Current.LogAddError("Could not init web templates.", ex, LogCategories.Generic);
                };

            // Registers the SPA static file provider that UseSpaStaticFiles needs for the apps
            // mapped in Configure.
            services.AddSpaStaticFiles();
            }

        /// <summary>
        /// The order of middleware here is the order a request passes through it, so moving a call
        /// changes which requests it sees.
        /// </summary>
        public void Configure(IApplicationBuilder app)
            {
            var startupLogger = app.ApplicationServices.GetRequiredService<ILogger<WebStartup>>();

            var localizeOptions = app.ApplicationServices.GetService<Microsoft.Extensions.Options.IOptions<RequestLocalizationOptions>>();
            // Runs first so the request culture is set before any later middleware or endpoint
            // reads it.
            app.UseRequestLocalization(localizeOptions.Value);

            app.AddAppAccessor();
            app.UseStaticHttpContext();
            // Runs before routing, so the policy allowing any origin, header and method applies to
            // every request.
            app.UseCors(policyBuilder =>
            {
                policyBuilder.AllowAnyMethod();
                policyBuilder.AllowAnyHeader();
                policyBuilder.AllowAnyOrigin();
            });
            // Authentication and authorization must come between routing and endpoints, so that
            // authorization sees both the matched endpoint's policies and the signed-in user.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints((endpoints) =>
            {
                // "/" goes to the home controller's Index, and "/reports/view/5" goes to
                // controller reports, action view, id 5.
                endpoints.MapControllerRoute(name: "default", pattern: "{controller=home}/{action=Index}/{id?}");

                endpoints.MapHub<EventHub>((PathString)"/api/events", (options) =>
                {
                    // Both hubs accept only WebSockets, with no long-polling fallback. Only the
                    // events hub also takes its token from the query string.
                    options.Transports = HttpTransportType.WebSockets;
                });

                endpoints.MapHub<CompanionHub>((PathString)"/api/companion", (options) =>
                {
                    options.Transports = HttpTransportType.WebSockets;
                });
            });

            // Middleware added after UseEndpoints only sees requests that matched no endpoint,
            // which includes every static file, module, app, doc and socket route below.
            app.UseDeveloperExceptionPage();
            app.UseStatusCodePages();
            app.UseGlobalExceptionMiddleWare();

            // Serves the default web root first, then the asset and media folders under their own
            // prefixes.
            app.UseStaticFiles();
            if (Directory.Exists(WEB_ASSETS_PATH))
                {
                app.UseStaticFiles(new StaticFileOptions()
                {
                    FileProvider = new PhysicalFileProvider(WEB_ASSETS_PATH),
                    RequestPath = "/assets"
                });
                }

            if (Directory.Exists(WEB_MEDIA_PATH))
                {
                app.UseStaticFiles(new StaticFileOptions()
                {
                    FileProvider = new PhysicalFileProvider(WEB_MEDIA_PATH),
                    RequestPath = "/media"
                });

                // Lets /media be browsed as a folder listing as well as served file by file.
                app.UseDirectoryBrowser(new DirectoryBrowserOptions()
                    {
                    FileProvider = new PhysicalFileProvider(WEB_MEDIA_PATH),
                    RequestPath = "/media"
                    });

                }

            if (Directory.Exists(WEB_MODULES_PATH))
                {
                // Uses the same folder layout as in ConfigureServices. The module name is the
                // folder name, for example webmodules/Foo gives the name Foo.
                var pluginPaths = Directory.GetDirectories(WEB_MODULES_PATH)
                    .Select(DIRECTORY_NAME => new
                    {
                        BasePath = DIRECTORY_NAME,
                        PluginFileName = Path.Combine(DIRECTORY_NAME, Path.GetFileName(DIRECTORY_NAME) + ".dll")
                    })
                    .Where(ENTRY => System.IO.File.Exists(ENTRY.PluginFileName))
                    .Select(ENTRY => new
                    {
                        ENTRY.BasePath,
                        ENTRY.PluginFileName
                    })
                    .Select(ENTRY => new
                    {
                        ENTRY.PluginFileName,
                        ModuleName = Path.GetFileName(ENTRY.BasePath),
                        AssetsPath =  Path.Combine(ENTRY.BasePath, "assets")
                    });

                foreach (var PLUGIN in pluginPaths)
                    {
                    try
                        {
                        // ManifestEmbeddedFileProvider throws InvalidOperationException when the
                        // assembly has no embedded file manifest. That error and a load failure
                        // are both ignored, and the module then serves no embedded files.
                        var assembly = System.Reflection.Assembly.LoadFile(PLUGIN.PluginFileName);
                        var fileProvider = new ManifestEmbeddedFileProvider(assembly);
                        // webmodules/Foo is served under /modules/Foo.
                        var moduleRequestPath = "/modules/" + PLUGIN.ModuleName;

                        app.UseStaticFiles(new StaticFileOptions()
                        {
                            FileProvider = fileProvider,
                            RequestPath = moduleRequestPath,
                        });

                        app.UseDirectoryBrowser(new DirectoryBrowserOptions()
                            {
                            FileProvider = fileProvider,
                            RequestPath = moduleRequestPath
                            });
                    }
                    catch (System.InvalidOperationException) { }
                    catch (System.IO.FileLoadException) { }

                    // Files such as /modules/Foo/assets/logo.png are first looked up in the
                    // embedded provider registered above, because its /modules/Foo prefix also
                    // covers them. Only when no embedded file matches does the request fall
                    // through to this physical folder.
                    if (Directory.Exists(PLUGIN.AssetsPath))
                        {
                        var moduleAssetsRequestPath = "/modules/" + PLUGIN.ModuleName + "/assets";
                        string assetsPath = PLUGIN.AssetsPath;
                        // Unlike the views folder, a junction here is replaced by its target
                        // itself, not the target's parent.
                        if (JunctionPoint.Exists(assetsPath))
                            {
                            assetsPath = JunctionPoint.GetTarget(assetsPath);
                            }
                        var fileProvider = new PhysicalFileProvider(assetsPath);
                        app.UseStaticFiles(new StaticFileOptions()
                            {
                            FileProvider = fileProvider,
                            RequestPath = moduleAssetsRequestPath,
                            });


                        app.UseDirectoryBrowser(new DirectoryBrowserOptions()
                            {
                            FileProvider = fileProvider,
                            RequestPath = moduleAssetsRequestPath
                            });
                        }
                    }

                }

            // An app is a subfolder with wwwroot/index.html. For example, apps/pos/wwwroot is
            // served at /apps/pos, and folders without index.html are skipped.
            if (Directory.Exists(WEB_APPS_PATH))
                {
                foreach (string APP in Directory.GetDirectories(WEB_APPS_PATH))
                    {
                    string appName = Path.GetFileName(APP);
                    string rootPath = Path.Combine(APP,"wwwroot");
                    string indexPath = Path.Combine(rootPath, "index.html");
                    if (File.Exists(indexPath))
                        {
                        startupLogger.LogInformation("Found web app [{name}].", appName);
                        var appRoute = "/apps/" + appName;
                        try
                            {
                            app.Map(appRoute, (configuration) =>
                                {
                                startupLogger.LogInformation("Mapping web app [{name}] to route [{route}].", appName, appRoute);
                                // Unknown file extensions are served too, and /apps/pos is
                                // redirected to /apps/pos/ so relative links resolve.
                                var clientAppDist = new StaticFileOptions()
                                    {
                                    HttpsCompression = Microsoft.AspNetCore.Http.Features.HttpsCompressionMode.Compress,
                                    RedirectToAppendTrailingSlash = true,
                                    ServeUnknownFileTypes = true,
                                    FileProvider = new PhysicalFileProvider(rootPath)
                                    };

                                configuration.UseSpaStaticFiles(clientAppDist);
                                // Any path under the app's route that is not a file returns
                                // index.html, which lets the app handle its own routes in the
                                // browser.
                                configuration.UseSpa(spa =>
                                {
                                    spa.Options.DefaultPage = new PathString("/index.html");
                                    spa.Options.DefaultPageStaticFileOptions = clientAppDist;
                                });
                            });
                            }
                        catch (Exception ex)
                            {
                            startupLogger.LogError(ex,"Mapping web app [{name}] to route [{route}] failed.", appName, appRoute);
                            };
                        }
                    }
                }

           
            app.UseSwagger(options =>
            {
                // The JSON documents are served at paths such as /docs/v1.0/docs.json, which the
                // UI endpoints below must match.
                options.RouteTemplate = "docs/{documentName}/docs.json";
            });

            app.UseSwaggerUI((c) =>
            {
                // The UI is served at /doc, with every operation collapsed at first.
                c.RoutePrefix = "doc";
                c.DocumentTitle = "Gizmo WEB Api";
                c.DocExpansion(Swashbuckle.AspNetCore.SwaggerUI.DocExpansion.None);
                c.SwaggerEndpoint("/docs/v1.0/docs.json", "v1.0");
                c.SwaggerEndpoint("/docs/v2.0/docs.json", "v2.0");

            });


            // Added before the raw socket routes below, so WebSocket upgrade requests are handled
            // by the time those routes run.
            app.UseWebSockets();

            // The scope is disposed when the using block ends, while the handlers resolved from it
            // are kept by the routes. The manager and client handlers are singletons, so they come
            // from the root container and live beyond the scope.
            IServiceScopeFactory scopeFactory = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>();
            using (IServiceScope scope = scopeFactory.CreateScope())
                {
                IServiceProvider provider = scope.ServiceProvider;
                // Two paths share one device message service.
                app.MapWebSocketManager((PathString)"/api/device",   provider.GetService<HDMIDeviceMessageExchangeService>());
                app.MapWebSocketManager((PathString)"/ws/device",    provider.GetService<HDMIDeviceMessageExchangeService>());
                app.MapWebSocketManager((PathString)"/ws/manager",   provider.GetService<ManagerWebSocketHandler>());
                app.MapWebSocketManager((PathString)"/ws/client", provider.GetService<ClientWebSocketHandler>());
                }

            }
        }

    }
