using System;
using System.Collections.Generic;
using System.Linq;
using Brabenia.TimeCard.DbMgr;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A device in the device list: whether it is online (it reported within its allowed
    /// interruption), its version and address.
    /// </summary>
    public class DeviceView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int DeviceType { get; set; }
        public bool Active { get; set; }
        public string Version { get; set; }
        public string IpAddress { get; set; }
        public DateTime? LastOnline { get; set; }
        public bool Online { get; set; }

        /// <summary>
        /// The devices that are not deleted and hang on no other device, by name.
        /// </summary>
        public static List<DeviceView> GetDevices(ContextTIMECARD ctx)
        {
            var hosted = ctx.tblSUBDEVICE.Where(t => t.refHostDevice != null && t.refDevice != null).Select(t => t.refDevice.Value);
            return Load(ctx.tblDEVICE.Where(t => !t.Deleted && !hosted.Contains(t.Id)));
        }

        /// <summary>
        /// The devices that hang on the device (a hub's locks), by name.
        /// </summary>
        public static List<DeviceView> GetSubDevices(int parentDeviceId, ContextTIMECARD ctx)
        {
            var hosted = ctx.tblSUBDEVICE.Where(t => t.refHostDevice == parentDeviceId && t.refDevice != null).Select(t => t.refDevice.Value);
            return Load(ctx.tblDEVICE.Where(t => !t.Deleted && hosted.Contains(t.Id)));
        }

        private static List<DeviceView> Load(IQueryable<EntityFramework.tblDEVICE> devices)
        {
            DateTime now = DateTime.Now;
            return devices.OrderBy(t => t.Name).ToList().Select(t => new DeviceView
            {
                Id = t.Id,
                Name = t.Name,
                Description = t.Description,
                DeviceType = t.eType,
                Active = t.Active,
                Version = t.Version,
                IpAddress = t.tblDEVICE_TSERVER.Select(s => s.Ip).FirstOrDefault() ?? t.tblDEVICE_TCBONO.Select(s => s.Ip).FirstOrDefault(),
                LastOnline = t.LastOnlineTimeStamp,
                Online = t.LastOnlineTimeStamp.HasValue && (now - t.LastOnlineTimeStamp.Value).TotalSeconds <= t.MaxInterruptionTimeInSec,
            }).ToList();
        }
    }
}
