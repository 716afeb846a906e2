/*
 * Implements the IServiceBusHost lifecycle over a ServiceHost that a subclass supplies through the
 * abstract property and InitHost. A restart throws away the old host and builds a new one.
 */
namespace CloudConnectorBase.Service
{
    using System.ServiceModel;
    using CloudConnectorBase.Abstract;

    public abstract class ServiceBusHostBase : IServiceBusHost
    {
        protected abstract ServiceHost ServiceHost { get; set; }
        /// <summary>
        /// The lock is static, so restarts are serialised across every host instance in the
        /// process, not per instance.
        /// </summary>
        private static readonly object RestartLock = new object();

        protected abstract void InitHost();

        public virtual bool OpenHost()
        {
            ServiceHost.Open();
            return true;
        }

        public virtual bool CloseHost()
        {
            ServiceHost.Close();
            return true;
        }

        public virtual bool SafeRestartHost()
        {
            lock (RestartLock)
            {
                // A caller that waited on the lock while another restart ran finds the new host
                // open and returns. This way the fault handler and the health job do not restart
                // the host twice.
                if (ServiceHost.State == CommunicationState.Opened || ServiceHost.State == CommunicationState.Opening)
                {
                    return true;
                }
                // Abort is used because a faulted host cannot be closed gracefully.
                ServiceHost.Abort();
                InitHost();
                ServiceHost.Open();
            }
            return true;
        }

        public CommunicationState GetHostState()
        {
            return ServiceHost.State;
        }
    }
}
