/*
 * Declares the string-in, string-out message contract and the host lifecycle operations that the
 * service base and health job call.
 */
using System.ServiceModel;

namespace CloudConnectorBase.Abstract
{
    [ServiceContract(Namespace = "urn:ps")]
    public interface IApiMessageService
    {
        [OperationContract]
        string Send(string message);
    }

    public interface IServiceBusHost
    {
        bool OpenHost();

        bool CloseHost();

        bool SafeRestartHost();

        CommunicationState GetHostState();
    }
}
