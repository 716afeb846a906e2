/*
 * Builds relay hosts for ApiMessageService and sends requests to them through a WCF channel. The
 * first two tests check that an opened host answers, and that SafeRestartHost brings a closed host
 * back. The last two check the fault handler and the health watch with closed hosts. The assembly
 * attribute runs test collections one at a time, so these hosts, the directory tests and the
 * service start-ups never overlap.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using CloudConnectorBase.Abstract;
using CloudConnectorBase.HealthMonitor;
using CloudConnectorBase.Model;
using CloudConnectorBase.Service;
using Microsoft.ServiceBus;
using MiledexHelpers.StringHelpers;
using MSAD;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The relay host as the service builds it: ApiMessageService on the stand-in relay.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Each test passes its own port so hosts don't share an address; EndPoint is a fresh key
        /// of 64 hex digits from 32 random bytes.
        /// </summary>
        private static ServiceBusHostConfig Config(int port)
        {
            return new ServiceBusHostConfig
            {
                ServiceType = typeof(ApiMessageService),
                ServiceInterface = typeof(IApiMessageService),
                ServiceNamespace = "localhost:" + port,
                EndPoint = SimpleTextHasher.GenerateApiKey()
            };
        }

        private static string Send(ServiceBusHostConfig config, string requestName)
        {
            var address = ServiceBusEnvironment.CreateServiceUri("sb", config.ServiceNamespace, config.EndPoint);
            var factory = new ChannelFactory<IApiMessageService>(new NetTcpRelayBinding(), new EndpointAddress(address));
            try
            {
                // The credentials hold only a server; ping and an unknown request need nothing
                // more to be answered.
                return factory.CreateChannel().Send(new JObject { ["ShortName"] = "msad", ["RequestName"] = requestName, ["Credentials"] = new JObject { ["server"] = "localhost" } }.ToString());
            }
            finally
            {
                // Closing in finally releases the factory even when the call throws.
                factory.Close();
            }
        }

        [Fact]
        public void PingAndUnknownRequestThroughTheRelayHost()
        {
            var config = Config(9361);
            var host = new MiledexServiceBusHost(config);
            host.OpenHost();
            try
            {
                Assert.True((bool)JObject.Parse(Send(config, "ping"))["Result"]);
                // An unknown request name answers an empty JSON array, not an error.
                Assert.Equal("[]", Send(config, "nosuchrequest"));
            }
            finally
            {
                host.CloseHost();
            }
        }

        // The hosts below are closed before they are opened: under Mono, closing a host that has
        // just opened can wait out the whole close timeout.
        [Fact]
        public void SafeRestartHostReopensAClosedHost()
        {
            var config = Config(9362);
            var host = new MiledexServiceBusHost(config);
            // Closing a host that was never opened leaves it Closed, the state the restart is
            // tested from.
            host.CloseHost();
            Assert.Equal(CommunicationState.Closed, host.GetHostState());

            // The restart reuses the same config, so ping through the same address must reach it.
            host.SafeRestartHost();
            try
            {
                Assert.Equal(CommunicationState.Opened, host.GetHostState());
                Assert.True((bool)JObject.Parse(Send(config, "ping"))["Result"]);
            }
            finally
            {
                host.CloseHost();
            }
        }

        private class FaultingHost : MiledexServiceBusHost
        {
            public FaultingHost(ServiceBusHostConfig config) : base(config) { }

            public void Fault()
            {
                // The subclass exists to reach the protected fault handler and call it without a
                // real fault.
                ServiceHost_Faulted(this, EventArgs.Empty);
            }
        }

        [Fact]
        public void FaultHandlerLeavesAHostThatCannotReopenToTheHealthWatch()
        {
            var config = Config(9364);
            // A host name that never resolves keeps any reopen from succeeding; the test expects
            // the handler to return with the host not Opened.
            config.ServiceNamespace = "nosuchhost.invalid:9364";
            var host = new FaultingHost(config);
            host.CloseHost();
            host.Fault();
            Assert.NotEqual(CommunicationState.Opened, host.GetHostState());
        }

        [Fact]
        public void HealthWatchRestartsAClosedHost()
        {
            var config = Config(9363);
            var host = new MiledexServiceBusHost(config);
            host.CloseHost();

            // Polls the state every 100 ms for up to 20 seconds; the assert then reports the final
            // state.
            new JobManager().StartHealthWatch(host);
            var watch = Stopwatch.StartNew();
            while (host.GetHostState() != CommunicationState.Opened && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(100);
            }
            try
            {
                Assert.Equal(CommunicationState.Opened, host.GetHostState());
            }
            finally
            {
                // Closing in finally frees the port even when the assert fails.
                host.CloseHost();
            }
        }
    }
}
