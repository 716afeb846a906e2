/*
 * Runs on each trigger firing: takes the host from the job data, logs its state while it is
 * opening or opened, and asks it to restart when it is faulted or closed. Other states, such as
 * Created or Closing, are left alone until a later run. The job finishes synchronously and returns
 * a completed task.
 */
using System;
using System.Threading.Tasks;

using CloudConnectorBase.Abstract;

using Quartz;
using Quartz.Util;

namespace CloudConnectorBase.HealthMonitor.Jobs
{
    using CloudConnectorBase.Logger;

    internal class CloudConnectorHealthJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            var serviceObject = (IServiceBusHost)context.JobDetail.JobDataMap["serviceObject"];
            if (serviceObject == null)
            {
                DirectoryLogger.Log("Unable to start health monitor.", "Service object is empty");
                return Task.CompletedTask;
            }

            var state = serviceObject.GetHostState();
            if (state == System.ServiceModel.CommunicationState.Opening || state == System.ServiceModel.CommunicationState.Opened)
            {
                DirectoryLogger.Log("Host Health Status", $"{System.DateTime.Now:G} Host state:{state}");
            }
            // SafeRestartHost skips hosts that are opening or opened, so its check and the logging
            // branch above agree.
            if (state == System.ServiceModel.CommunicationState.Faulted || state == System.ServiceModel.CommunicationState.Closed)
            {
                serviceObject.SafeRestartHost();
            }
            return Task.CompletedTask;
        }
    }
}
