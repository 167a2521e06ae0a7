/*
 * Builds the view of one scheduled task from its database row: the constructor copies the
 * identity, state and timing columns, and nothing else. The four detail parts are not touched
 * there, so code reading the view must check which of them are present.
 */
using System;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models.SystemAdministration
{
    /// <summary>
    /// A scheduled task and what it does: a mail, a task for a person, a report or a system task.
    /// </summary>
    public class ScheduledTasksView
    {
        public ScheduledTasksView(tblSCHEDULED_TASK task)
        {
            Id = task.Id;
            Name = task.Name;
            Description = task.Description;
            Active = task.Active;
            UserAlterAllowed = task.UserAlterAllowed;
            StartTime = task.StartTime;
            IntervalMinutes = task.IntervalMinutes;
            LastExecution = task.LastExecution;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public bool UserAlterAllowed { get; set; }
        public DateTime StartTime { get; set; }
        public int IntervalMinutes { get; set; }
        public DateTime? LastExecution { get; set; }
        /// <summary>
        /// The constructor leaves all four of these null; whoever builds the view fills in the part
        /// that matches the task.
        /// </summary>
        public ScheduledMail MailTask { get; set; }
        public PersonRelatedTask PersonRelatedTask { get; set; }
        public ScheduledReport ReportTask { get; set; }
        public ScheduledSystemTask SystemTask { get; set; }
    }
}
