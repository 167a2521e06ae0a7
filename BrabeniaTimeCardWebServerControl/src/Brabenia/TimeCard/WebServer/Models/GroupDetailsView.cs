using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A department or group with its members, leaders, free fields, Exchange addresses and
    /// time-recording profile; Changes names the fields the page changed (all when null).
    /// </summary>
    public class GroupDetailsView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsDepartment { get; set; }
        public int ParentId { get; set; }
        public bool IsUsed { get; set; }
        public int Leader { get; set; }
        public List<int> GroupLeaders { get; set; }
        public List<int> GroupMembers { get; set; }
        public bool GroupMembersChanged { get; set; }
        public DateTime GroupMembersChangeDate { get; set; }
        public FreeFieldEntryView[] FreeFields { get; set; }
        public bool HasTrProfile { get; set; }
        public bool HasExchSyncCalLicence { get; set; }
        public string ExchSyncDomainNames { get; set; }
        public List<string> ExchSyncCalEmails { get; set; }
        public List<string> ExchSyncCalCalendars { get; set; }
        public List<string> Changes { get; set; }
        public TimeRecordingView TimeRecording { get; set; }
    }
}
