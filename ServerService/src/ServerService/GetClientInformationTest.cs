/*
 * Defines three test commands that look for hosts. Each GetCommands pass over HostsGet yields an
 * execution context for the next matching host. Execute waits on the client-information task
 * carried in the context, then polls until a network host reports its client started.
 * GetClientInformationTestOnTheFly adds a monitoring message through IHostService when the base
 * result is not a Reply. GetClientInformationTestContracted keeps the base Execute but targets
 * hosts whose client has not started.
 */
using Gizmo.DAL;
using Gizmo.Web.Api.Model;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;

namespace ServerService
{
    public class GetClientInformationTest : AbstractCommandTest
    {
        public override object Execute(ExecutionContextInfo info)
        {
            // ExecutionParameters must be a Task<ClientInformation>. This cast runs before the
            // try, so an InvalidCastException here is not logged below.
            Task<ClientInformation> clientInfo = (Task<ClientInformation>)info.ExecutionParameters;

            try
            {
                // Result blocks until the task completes. A faulted task throws here, and the
                // catch below logs the failure.
                var clientInformation = clientInfo.Result;
                if (clientInformation != null)
                {
                    // Polls at the configured interval until the network host reports its client
                    // as started; a context that is not a network one has no host to wait for.
                    do
                    {
                        System.Threading.Thread.Sleep(constants.configList.SendingFastICMPInterval);
                    }
                    while (info is ExecutionContextInfoNetwork network && !(network.HostInformation as HostInitialStatus)!.State.ClientStarted);
                }

                return default(Reply);
            }
            catch (Exception e)
            {
                // Wrapping the error with the command and host names lets the log entry identify
                // the failing host.
                log.NewLog(new Exception(info.CommandName + " " + info.HostName, e));
                return default(ClientInformation);
            }
        }

        public override IEnumerable<CommandInfo> GetCommands()
        {
            var hosts = HostsGet();

            // Skip(index) advances past the hosts already yielded, so each pass yields the next
            // matching host.
            for (var i = 0; i < hosts.Count; i++)
            {
                var index = i;

                // A host qualifies when it is active and some host with the same IP reports its
                // client started, which can be the host itself. For example, with three qualifying
                // hosts among five, passes 0 to 2 yield them and passes 3 and 4 find none.
                var host = FirstFound(hosts.Where(host => host.IsActive && hosts.Any(h => h.State.ClientStarted && h.IpAddress == host.IpAddress)).Skip(index));


                if (host != default)
                {
                    yield return new CommandExecutionInfo(nameof(GetClientInformationTestContracted), new ExecutionContextInfoNetwork(nameof(GetClientInformationTestContracted), host, this.Execute, host.IpAddress), null);

                    // Both commands use this instance's Execute. The second is addressed by the IP
                    // in a synchronous ping reply with a 1000 ms timeout, which runs only when
                    // enumeration reaches this point.
                    yield return new CommandExecutionInfo(nameof(GetClientInformationTest), new ExecutionContextInfoNetwork(nameof(GetClientInformationTest), host, this.Execute, new Ping().Send(host.IpAddress!, 1000).Address.ToString()), null);
                }
            }
        }
    }

    public class GetClientInformationTestOnTheFly : GetClientInformationTest
    {
        public override object Execute(ExecutionContextInfo info)
        {
            var execResult = base.Execute(info);

            if (execResult is not Reply)
            {
                // The context must be an ExecutionContextInfoNetwork; the message is addressed by
                // the host's Id.
                GizmoServer.EventGet<IHostService>().HostSendMessageToMonitoring((info as ExecutionContextInfoNetwork)!.HostInformation.Id, $"Host '{info.HostName}' client info grabbed!");
            }

            return execResult;
        }

        public override IEnumerable<CommandInfo> GetCommands()
        {
            var hosts = HostsGet();

            for (var i = 0; i < hosts.Count; i++)
            {
                var index = i;

                // Targets hosts whose own client has not started but that share an IP with a host
                // whose client has.
                var host = FirstFound(hosts.Where(host => !host.State.ClientStarted && hosts.Any(h => h.State.ClientStarted && h.IpAddress == host.IpAddress)).Skip(index));

                if (host != default)
                {
                    yield return new CommandExecutionInfo(nameof(GetClientInformationTestOnTheFly), new ExecutionContextInfoNetwork(nameof(GetClientInformationTestOnTheFly), host, this.Execute, host.IpAddress), null);
                }
            }
        }
    }

    public class GetClientInformationTestContracted : GetClientInformationTest
    {
        public override IEnumerable<CommandInfo> GetCommands()
        {
            var hosts = HostsGet();

            for (var i = 0; i < hosts.Count; i++)
            {
                var index = i;

                // Targets every host whose client has not started, whatever its activity or IP.
                var host = FirstFound(hosts.Where(host => !host.State.ClientStarted).Skip(index));

                if (host != default)
                {
                    yield return new CommandExecutionInfo(nameof(GetClientInformationTestContracted), new ExecutionContextInfoNetwork(nameof(GetClientInformationTestContracted), host, this.Execute, host.IpAddress), null);
                }
            }
        }
    }
}
