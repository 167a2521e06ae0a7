/*
 * Pairs a tblGROUP record with an ltblPERSON_GROUPS record in one object.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Controllers.Controllers
{
    class GroupPersonGroup
    {
        public tblGROUP grp { get; set; }

        public ltblPERSON_GROUPS grpPersonGroups { get; set; }
    }
}
