/*
 * Copies the person reference and the task text of a scheduled task's person part from its
 * database row.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models.SystemAdministration
{
    public class PersonRelatedTask
    {
        public PersonRelatedTask(tblPERSON_RELATED_TASK task)
        {
            PersonId = task.refPerson;
            Task = task.Task;
        }

        public int PersonId { get; set; }
        public string Task { get; set; }
    }
}
