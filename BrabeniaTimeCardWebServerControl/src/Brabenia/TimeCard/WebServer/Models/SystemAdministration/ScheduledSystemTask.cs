/*
 * Copies the task text and its parameter from a scheduled system task row, both as plain strings.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models.SystemAdministration
{
    public class ScheduledSystemTask
    {
        public ScheduledSystemTask(tblSCHEDULED_SYS_TASK task)
        {
            Task = task.Task;
            Parameter = task.Parameter;
        }

        public string Task { get; set; }
        public string Parameter { get; set; }
    }
}
