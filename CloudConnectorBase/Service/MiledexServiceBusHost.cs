/*
 * Builds a WCF ServiceHost that listens on an Azure Service Bus relay over NetTcpRelayBinding,
 * authenticated with a SAS token and listed publicly in the service registry. The constructor only
 * builds the host; the base class's OpenHost opens it. A fault of the host or of any channel
 * dispatcher calls SafeRestartHost, which rebuilds the host through InitHost.
 */
namespace CloudConnectorBase.Service
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using Microsoft.ServiceBus;
    using CloudConnectorBase.Abstract;
    using Logger;
    using Model;

    public class MiledexServiceBusHost : ServiceBusHostBase
    {
        protected ServiceBusHostConfig Config;

        protected override ServiceHost ServiceHost { get; set; }
        /// <summary>
        /// 2097152 bytes is 2 MiB. The same value sets both the message size limit and the buffer
        /// pool size.
        /// </summary>
        protected int MaxReceivedMessageSize = 2097152;

        public MiledexServiceBusHost(ServiceBusHostConfig config)
        {
            Config = config;
            // InitHost is virtual and runs from this constructor, so an override in a subclass
            // runs before that subclass's own constructor body.
            InitHost();
        }

        protected override void InitHost()
        {
            // The SAS rule name is fixed; only the key comes from Config.
            var sasCredential = new TransportClientEndpointBehavior { TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider("LocalClientKey", Config.SasKey) };
            // This sets the connectivity mode for the whole process, not just for this host.
            ServiceBusEnvironment.SystemConnectivity.Mode = ConnectivityMode.AutoDetect;
            // The path part of the address is the app key that InitConfig stored in
            // Config.EndPoint.
            var address = ServiceBusEnvironment.CreateServiceUri("sb", Config.ServiceNamespace, Config.EndPoint);
            ServiceHost = new ServiceHost(Config.ServiceType);
            ServiceHost.AddServiceEndpoint(Config.ServiceInterface, new NetTcpRelayBinding{TransferMode = TransferMode.Buffered, MaxReceivedMessageSize = MaxReceivedMessageSize, MaxConnections = 100, MaxBufferPoolSize = MaxReceivedMessageSize}, address);
            var discoveryBehavior = new ServiceRegistrySettings(DiscoveryType.Public);
            // The behaviours are added to every endpoint in the description, which here holds the
            // one endpoint added above.
            foreach (var endPoint in ServiceHost.Description.Endpoints)
            {
                endPoint.Behaviors.Add(discoveryBehavior);
                endPoint.Behaviors.Add(sasCredential);
            }
            // The channel dispatchers exist only once the host has opened, so their Faulted
            // handlers are attached then.
            ServiceHost.Opened += (sender, e) =>
            {
                if (ServiceHost.ChannelDispatchers != null && ServiceHost.ChannelDispatchers.Any())
                {
                    foreach (var dispatcherBase in ServiceHost.ChannelDispatchers)
                    {
                        dispatcherBase.Faulted += ServiceHost_Faulted;
                    }
                }
            };
            // SafeRestartHost calls InitHost again on each rebuild, so these handlers are wired to
            // every new host.
            ServiceHost.Faulted += ServiceHost_Faulted;
        }

        /// <summary>
        /// Runs from the host's or a dispatcher's Faulted event. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        protected virtual void ServiceHost_Faulted(object sender, EventArgs e)
        {
            DirectoryLogger.Log("Service faulted, trying to restart:", e.ToString());
            try
            {
                SafeRestartHost();
            }
            catch (Exception ex)
            {
                // The health job tries again on its next run.
                DirectoryLogger.Log("Error on service restart:", ex.ToString());
            }
        }
    }
}
