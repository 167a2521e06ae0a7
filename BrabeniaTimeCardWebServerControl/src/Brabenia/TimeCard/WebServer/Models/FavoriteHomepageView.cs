/*
 * Holds homepage tiles as twelve lists: four areas, each with a main, an extended and a settings
 * list. No list is derived from another.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The homepage's tiles by group and list.
    /// </summary>
    public class FavoriteHomepageView
    {
        /// <summary>
        /// Every list defaults to null, not empty, until set, so a reader should check before
        /// iterating.
        /// </summary>
        public List<FavoriteView> General { get; set; }
        public List<FavoriteView> GeneralExtended { get; set; }
        public List<FavoriteView> GeneralSettings { get; set; }
        public List<FavoriteView> Timerecording { get; set; }
        public List<FavoriteView> TimerecordingExtended { get; set; }
        public List<FavoriteView> TimerecordingSettings { get; set; }
        public List<FavoriteView> AccessControl { get; set; }
        public List<FavoriteView> AccessControlExtended { get; set; }
        public List<FavoriteView> AccessControlSettings { get; set; }
        public List<FavoriteView> Reports { get; set; }
        public List<FavoriteView> ReportsExtended { get; set; }
        public List<FavoriteView> ReportsSettings { get; set; }
    }
}
