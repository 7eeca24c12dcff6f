/*
 * Quartz job that reloads the server configuration table by calling
 * ServerConfigurationManager.Initialize each time its trigger fires. When ServerStatusManager's
 * logMeasuring flag is on, it also logs how many milliseconds the reload took, using
 * SchedulerManager's shared logger. The reload runs synchronously inside Execute, so the task it
 * returns is already completed.
 */
using System;
using System.Transactions;

using NLog;
using Quartz;

using Newtonsoft.Json;

using PelveBex.EvilOfDarkness.Server.Authentication.Core;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Scheduler
{
    public sealed class ReloadServerConfigurationsJob : IJob
    {
        // ReloadServerConfigurationJob에서 사용
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            DateTime processStartDateTime = DateTime.MinValue;
            if (ServerStatusManager.Instance.logMeasuring)
            {
                processStartDateTime = DateTime.Now;
            }

            Configuration.ServerConfigurationManager.Instance.Initialize();

            if (ServerStatusManager.Instance.logMeasuring)
            {
                TimeSpan time = DateTime.Now - processStartDateTime;
                SchedulerManager.logger.Info(string.Format("<Time Measuring> : [Reload server configuration table], elapsedTimeMilliseconds = {0}ms", time.TotalMilliseconds));
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
