using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using eAU_Agent_Service;

namespace eAU_Agent
{
    /// <summary>
    /// The agent's start: reads the settings, logs to the console and to eAUAgent.log beside the
    /// eAU database, then runs each task on its interval until Ctrl-C, or with --once runs every
    /// task once and exits.
    /// </summary>
    public static class Program
    {
        static readonly NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        public static void Main(string[] args)
        {
            App.Load(ConfigurationManager.AppSettings);
            var logging = new NLog.Config.LoggingConfiguration();
            string layout = "${longdate} ${level:uppercase=true} ${logger:shortName=true} ${message}";
            logging.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, new NLog.Targets.ConsoleTarget("console") { Layout = layout });
            logging.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, new NLog.Targets.FileTarget("file") { Layout = layout, FileName = Path.Combine(App.DataFolder, "eAUAgent.log") });
            NLog.LogManager.Configuration = logging;

            EAUScheduledTask[] tasks = Tasks();
            if (args.Contains("--once"))
            {
                RunOnce(tasks);
                return;
            }

            TimeSpan[] intervals = tasks.Select(t => TimeSpan.Parse(ConfigurationManager.AppSettings["Interval." + t.GetType().Name], CultureInfo.InvariantCulture)).ToArray();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            // One task at a time, so two tasks never work on the same files at once.
            var due = new DateTime[tasks.Length];
            do
            {
                for (int i = 0; i < tasks.Length; i++)
                {
                    if (DateTime.Now >= due[i])
                    {
                        Run(tasks[i]);
                        due[i] = DateTime.Now + intervals[i];
                    }
                }
            }
            while (!stop.WaitOne(1000));
            log.Info("eAU Agent beendet");
        }

        public static EAUScheduledTask[] Tasks()
        {
            return new EAUScheduledTask[] { new GenerateNeweAURequest(), new UpdateBeitragssatzdatei() };
        }

        public static void RunOnce(IEnumerable<EAUScheduledTask> tasks)
        {
            foreach (EAUScheduledTask task in tasks)
            {
                Run(task);
            }
        }

        private static void Run(EAUScheduledTask task)
        {
            log.Info("Starte " + task.Name);
            task.ExecuteTask();
        }
    }
}
