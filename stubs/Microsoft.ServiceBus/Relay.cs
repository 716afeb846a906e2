// Stand-in for the cloud relay's client library (Microsoft.ServiceBus), which is not served here.
// The relay itself is a cloud service that can't be had: this stand-in hosts the endpoint as a
// plain net.tcp endpoint on the namespace given (e.g. localhost:9350), and its behaviours do nothing.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Microsoft.ServiceBus
{
    public enum ConnectivityMode { Tcp, Http, AutoDetect }

    public enum DiscoveryType { Public, Private }

    public class ConnectivitySettings
    {
        public ConnectivityMode Mode { get; set; }
    }

    public static class ServiceBusEnvironment
    {
        public static ConnectivitySettings SystemConnectivity { get; } = new ConnectivitySettings();

        /// <summary>The relay address of a path in a namespace; here a net.tcp address on the namespace's host.</summary>
        public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
        {
            return new Uri("net.tcp://" + serviceNamespace + "/" + servicePath);
        }
    }

    public class NetTcpRelayBinding : NetTcpBinding
    {
        public NetTcpRelayBinding() : base(SecurityMode.None) { }
    }

    public class TokenProvider
    {
        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
        {
            return new TokenProvider();
        }
    }

    public abstract class RelayBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }

    public class TransportClientEndpointBehavior : RelayBehavior
    {
        public TokenProvider TokenProvider { get; set; }
    }

    public class ServiceRegistrySettings : RelayBehavior
    {
        public ServiceRegistrySettings(DiscoveryType discoveryType) { }
    }
}
