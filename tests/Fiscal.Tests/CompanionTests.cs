using System.Collections.Concurrent;
using Gizmo.Companion.Messaging;
using Gizmo.PointOfService;
using Gizmo.PointOfService.Enums;
using Gizmo.Web.Api.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static Fiscal.Tests.Receipts;

namespace Fiscal.Tests;

/// <summary>
/// The companion program connected to a hub peer that plays the server's /api/companion hub.
/// </summary>
public class CompanionTests
{
    public sealed class PeerHub : Hub
    {
        internal static readonly TaskCompletionSource<string> Connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal static readonly ConcurrentDictionary<Guid, TaskCompletionSource<ICompanionCommandMessage>> Replies = new();

        public override Task OnConnectedAsync()
        {
            if (Guid.TryParse(Context.GetHttpContext().Request.Headers["CompanionId"], out _))
                Connected.TrySetResult(Context.ConnectionId);
            return base.OnConnectedAsync();
        }

        public void CommandMessage(ICompanionCommandMessage message) => Replies[message.CorrelationId].TrySetResult(message);
    }

    [Fact]
    public async Task Companion_AnswersCommandWithSameCorrelationId()
    {
        var (kkm, _) = await KkmPrinterTests.StartAsync();
        await using var __ = kkm;

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new CommandMessageJsonConverter()));
        await using var peer = builder.Build();
        peer.MapHub<PeerHub>("/api/companion");
        await peer.StartAsync();

        var settings = Path.GetTempFileName();
        File.WriteAllText(settings, "{\"FiscalPrinter\": {\"PrinterType\": \"Kkm\"}}");
        using var companion = Gizmo.Companion.Program.CreateHost(
        [
            "--settings", settings,
            "--Companion:ServerUrl", peer.Urls.First(),
            "--Companion:CompanionId", Guid.NewGuid().ToString(),
            "--KkmServer:Url", kkm.Urls.First() + "/",
        ]);
        await companion.StartAsync();

        var connectionId = await PeerHub.Connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var hub = peer.Services.GetRequiredService<IHubContext<PeerHub>>().Clients.Client(connectionId);
        async Task<ICompanionCommandMessage> SendAsync(FiscalPrinterCommandMessageBase command)
        {
            command.CorrelationId = Guid.NewGuid();
            var reply = PeerHub.Replies.GetOrAdd(command.CorrelationId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
            await hub.SendAsync("Command", command);
            return await reply.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        var opened = Assert.IsType<FiscalPrinterStatusResponseCommandMessage>(await SendAsync(new FiscalPrinterOpenShiftCommandMessage(Cashier)));
        var underpaid = Assert.IsType<FiscalPrinterExceptionCommandMessage>(await SendAsync(new FiscalPrinterReceiptCommandMessage(Sale(Pay(FiscalPrinterPaymentMethods.Cash, 150)))));
        await companion.StopAsync();
        File.Delete(settings);

        Assert.Equal(FiscalPrinterShiftStatus.Closed, opened.Status.ShiftStatus);
        Assert.Equal(1, opened.Result.ReceiptNumber);
        Assert.Equal(FiscalPrinterErrorCodes.AmountToBeClosedEqualToZero, Assert.Throws<FiscalPrinterException>(underpaid.TryThrow).ErrorCode);
    }
}
