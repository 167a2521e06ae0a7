/*
 * Copies a stored device row into a flat object for its settings page, or stays empty for a form
 * to fill.
 */
using System;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A device as its settings page shows it.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Leaves every property at its default; the other constructor fills them from a row.
        /// </summary>
        public Device()
        {
        }

        /// <summary>
        /// Copies field by field and keeps no reference to the row; eType becomes Type, and a null
        /// row throws at once.
        /// </summary>
        public Device(tblDEVICE device)
        {
            Id = device.Id;
            Name = device.Name;
            Description = device.Description;
            Type = device.eType;
            Active = device.Active;
            MaxInterruptionTimeInSec = device.MaxInterruptionTimeInSec;
            PoolingTimeInSec = device.PoolingTimeInSec;
            Version = device.Version;
            LastOnlineTimeStamp = device.LastOnlineTimeStamp;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public bool Active { get; set; }
        public int MaxInterruptionTimeInSec { get; set; }
        public int PoolingTimeInSec { get; set; }
        public string Version { get; set; }
        public DateTime? LastOnlineTimeStamp { get; set; }
    }
}
