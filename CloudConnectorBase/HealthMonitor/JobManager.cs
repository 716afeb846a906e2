/*
 * Schedules a Quartz job that checks the given host's state every 15 minutes, starting at once and
 * repeating for as long as the scheduler runs. The host reaches the job only through the job's
 * data map, not through a constructor.
 */
namespace CloudConnectorBase.HealthMonitor
{
    using System;

    using CloudConnectorBase.Abstract;
    using CloudConnectorBase.HealthMonitor.Jobs;

    using Quartz;
    using Quartz.Impl;

    public class JobManager
    {
        public void StartHealthWatch(IServiceBusHost host)
        {
            IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();

            scheduler.Start().GetAwaiter().GetResult();

            IJobDetail job = JobBuilder.Create<CloudConnectorHealthJob>().WithIdentity(new JobKey("healthMonitor", "serviceHealth")).Build();
            // CloudConnectorHealthJob reads this same key and casts the value to IServiceBusHost,
            // so the key name must match there.
            job.JobDataMap["serviceObject"] = host;
            var trigger = TriggerBuilder.Create()
                                        .WithIdentity("healthMonitor", "serviceHealth")
                                        .WithSimpleSchedule(
                                            a =>
                                                {
                                                    a.WithIntervalInMinutes(15).RepeatForever();
                                                })
                                        .StartAt(DateTime.UtcNow)
                                        .WithPriority(5)
                                        .Build();
            scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        }
    }
}
