/*
 * Carries an application group's edit data as one flat object: usage and open-request state, six
 * parallel blocks of supervisor settings and fourteen optional message-profile ids. No member
 * depends on another, so the page or query that fills it decides how they fit together.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An application group: up to six supervisor levels and the message profiles of its applications.
    /// </summary>
    public class ApplicationGroupDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// IsUsed and HasOpenRequests are separate flags. PersonsWithRequest is a single string
        /// rather than a list.
        /// </summary>
        public bool IsUsed { get; set; }
        public bool HasOpenRequests { get; set; }
        public string PersonsWithRequest { get; set; }
        /// <summary>
        /// Each supervisor level repeats the same six fields (Used, Type, Department, Group,
        /// Person, Global), with the level number in the property name. Adding a field to one level
        /// means adding it to all six blocks to keep them parallel.
        /// </summary>
        public bool Supervisor1Used { get; set; }
        public int Supervisor1Type { get; set; }
        /// <summary>
        /// Department, Group and Person are plain ints, not nullable, so an unused choice still
        /// holds a number (0 by default) rather than null.
        /// </summary>
        public int Supervisor1Department { get; set; }
        public int Supervisor1Group { get; set; }
        public int Supervisor1Person { get; set; }
        public bool Supervisor1Global { get; set; }
        public bool Supervisor2Used { get; set; }
        public int Supervisor2Type { get; set; }
        public int Supervisor2Department { get; set; }
        public int Supervisor2Group { get; set; }
        public int Supervisor2Person { get; set; }
        public bool Supervisor2Global { get; set; }
        public bool Supervisor3Used { get; set; }
        public int Supervisor3Type { get; set; }
        public int Supervisor3Department { get; set; }
        public int Supervisor3Group { get; set; }
        public int Supervisor3Person { get; set; }
        public bool Supervisor3Global { get; set; }
        public bool Supervisor4Used { get; set; }
        public int Supervisor4Type { get; set; }
        public int Supervisor4Department { get; set; }
        public int Supervisor4Group { get; set; }
        public int Supervisor4Person { get; set; }
        public bool Supervisor4Global { get; set; }
        public bool Supervisor5Used { get; set; }
        public int Supervisor5Type { get; set; }
        public int Supervisor5Department { get; set; }
        public int Supervisor5Group { get; set; }
        public int Supervisor5Person { get; set; }
        public bool Supervisor5Global { get; set; }
        public bool Supervisor6Used { get; set; }
        public int Supervisor6Type { get; set; }
        public int Supervisor6Department { get; set; }
        public int Supervisor6Group { get; set; }
        public int Supervisor6Person { get; set; }
        public bool Supervisor6Global { get; set; }
        /// <summary>
        /// The message profile ids are nullable, so null stays distinct from any real id, including
        /// 0.
        /// </summary>
        public int? MessageProfileIdAbsAppCreate { get; set; }
        public int? MessageProfileIdAbsAppCreateReminder { get; set; }
        public int? MessageProfileIdAbsAppApprove { get; set; }
        public int? MessageProfileIdAbsAppReject { get; set; }
        public int? MessageProfileIdInconsistent { get; set; }
        public int? MessageProfileIdAbsAppNextSupervisor { get; set; }
        public int? MessageProfileIdAbsAppNextSupervisorReminder { get; set; }
        public int? MessageProfileIdNotifications { get; set; }
        /// <summary>
        /// The CorrApp profiles mirror the AbsApp ones: create, create reminder, approve, reject,
        /// next supervisor and next supervisor reminder. Inconsistent and Notifications stand on
        /// their own.
        /// </summary>
        public int? MessageProfileIdCorrAppCreate { get; set; }
        public int? MessageProfileIdCorrAppCreateReminder { get; set; }
        public int? MessageProfileIdCorrAppApprove { get; set; }
        public int? MessageProfileIdCorrAppReject { get; set; }
        public int? MessageProfileIdCorrAppNextSupervisor { get; set; }
        public int? MessageProfileIdCorrAppNextSupervisorReminder { get; set; }
    }
}
