/*
 * Owns the process-wide Quartz scheduler and registers the one recurring job that reloads server
 * configurations. Callers get the lazily created singleton, call Initialize once to schedule the
 * job, and call Shutdown to stop the scheduler. The static logger is shared with
 * ReloadServerConfigurationsJob. The reload interval is read from ServerStatusManager when
 * Initialize runs.
 */
using System;
using System.Transactions;

using NLog;
using Quartz;
using Quartz.Impl;

using PelveBex.EvilOfDarkness.Server.Authentication.Core;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Scheduler
{
    public sealed class SchedulerManager
    {
        private static SchedulerManager instance = null;
        private static readonly object lockObject = new object();
        /// <summary>
        /// The default scheduler is fetched synchronously, by blocking on the task's Result, when
        /// the singleton is constructed.
        /// </summary>
        private IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
        public static readonly NLog.Logger logger = NLog.LogManager.GetLogger("WebApiApplication");

        public static SchedulerManager Instance
        {
            get
            {
                // Taking the lock on every read ensures only one instance is created, even when
                // several threads ask for it at the same time.
                lock (lockObject)
                {
                    if (instance == null)
                        instance = new SchedulerManager();

                    return instance;
                }
            }
        }

        public void Initialize()
        {
            RegisterScheduleReloadServerConfigurations();
        }

        public void Shutdown()
        {
            scheduler.Shutdown();
        }

        /// <summary>
        /// The job and the trigger use the same identity name; Quartz keeps job keys and trigger
        /// keys in separate namespaces, so the two names do not clash.
        /// </summary>
        private void RegisterScheduleReloadServerConfigurations()
        {
            // ReloadServerConfigurationJob에서 사용
            var reloadJob = JobBuilder.Create<ReloadServerConfigurationsJob>()
                .WithIdentity("ReloadServerConfigurationJob")
                .Build();

            // ReloadServerConfigurationJob에서 사용
            var reloadTrigger = TriggerBuilder.Create()
                .WithIdentity("ReloadServerConfigurationJob")
                .WithSimpleSchedule(x => x
                    .WithIntervalInMinutes(ServerStatusManager.Instance.ReloadServerDataIntervalMinutes)
                    .RepeatForever())
                .Build();

            scheduler.ScheduleJob(reloadJob, reloadTrigger);

            // The start is delayed by one full interval, so no reload fires until
            // ReloadServerDataIntervalMinutes have passed since Initialize; with 10 minutes,
            // nothing runs before the 10-minute mark.
            scheduler.StartDelayed(new TimeSpan(0, ServerStatusManager.Instance.ReloadServerDataIntervalMinutes, 0) );
        }
    }
}
