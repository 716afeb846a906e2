/*
 * Holds the settings for building a relay host: the WCF service type and contract, the Service Bus
 * namespace and endpoint path, and the SAS key used to sign tokens.
 */
using System;

namespace CloudConnectorBase.Model
{
    public class ServiceBusHostConfig
    {
        public Type ServiceType { get; set; }
        public Type ServiceInterface { get; set; }
        public string EndPoint { get; set; }
        public string IssuerName { get; set; }
        public string IssuerSecret { get; set; }
        public string ServiceNamespace { get; set; }
        public string TcpPort { get; set; }
        public string TcpEndpoint { get; set; }
        public string SasKey { get; set; }
    }
}
