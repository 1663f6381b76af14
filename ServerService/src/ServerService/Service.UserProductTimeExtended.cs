/*
 * Reads the extended product time records of one user as part of the Service class. The public
 * method gets a context from GetDbNonProxyContext, passes it with the user id to an overload that
 * takes a context, and returns that overload's result. The context lives only for this call and is
 * disposed as soon as the overload returns or throws. Data flows from the user id in, through the
 * context, into the overload's query, and out as the returned records.
 */
#region Using Directives
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using DirectoryInfo = System.IO.DirectoryInfo;
using FileInfo = System.IO.FileInfo;
using File = System.IO.File;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Task = System.Threading.Tasks.Task;
using static System.Net.Mime.MediaTypeNames;
using Gizmo.Web.Api.Models;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;
using System.ComponentModel.Composition.ReflectionModel;
using MessagePack;
using Microsoft.Extensions.FileProviders;
using System.Runtime.Loader;
using System.Text.Json.Serialization;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Caching.Memory;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.Razor;
using System.Threading.Channels;
using System.Collections;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Localization.Routing;
using System.Net.Http.Headers;
#endregion

#nullable disable
namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
{
    /// <summary>
    /// Takes the user id as given, with no range check here, and hands it unchanged to the
    /// overload, so what a zero, negative or unknown id yields is decided there. The returned
    /// sequence is whatever the overload produces, passed straight through without copying or
    /// filtering.
    /// </summary>
    public IEnumerable<UserProductTime> UserProductTimeExtendedGet(int userId)
    {
        // The using block ties the context to this call alone: it is disposed on every exit path,
        // including an exception from the overload, so no context opened here outlives the method.
        using(var context = GetDbNonProxyContext())
        {
            // This wrapper only owns the context's lifetime, while the overload does the reading
            // against whichever context it is given.
            return UserProductTimeExtendedGet(userId, context);
        }
    }
}
