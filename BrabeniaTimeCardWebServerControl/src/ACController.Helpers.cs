/*
 * Deletes access profiles in one save. DeleteProfileWithName gathers the profiles matching the
 * given one by id or name, then their rows. It keeps only the generated person, entrance and
 * permission groups that no row of any other profile still uses. Rows, those groups, the person
 * groups' memberships and the profile names are all marked deleted on the shared timecardDB
 * context, and a single DbHelper.SaveChanges call writes them.
 */
namespace Brabenia.TimeCard.WebServer.Controllers
{
    using System.Data.Entity;
    using System.Linq;
    using Brabenia.TimeCard.EntityFramework;
    using Brabenia.TimeCard.WebServer.Data.Models;
    using Brabenia.TimeCard.WebServer.Models;

    public partial class ACController
    {
        /// <summary>
        /// Deletes the access profile and every profile of the same name: their rows, and the
        /// generated person, entrance and permission groups that only these rows used (the
        /// persons, entrances and permissions picked one by one). The result tells whether saving
        /// succeeded.
        /// </summary>
        private void DeleteProfileWithName(tblAC_PROFILENAME profile, ErrorResultView result)
        {
            string name = profile.Name;
            var profiles = this.timecardDB.tblAC_PROFILENAME.Where(t => t.Id == profile.Id || t.Name == name).ToList();
            var profileIds = profiles.Select(t => t.Id).ToList();
            var rows = this.timecardDB.ltblAC_PROFILE.Where(t => profileIds.Contains(t.refACProfileName)).ToList();
            // Left as a query, so each Any below asks the database whether a row of another
            // profile still points at the group.
            var others = this.timecardDB.ltblAC_PROFILE.Where(t => !profileIds.Contains(t.refACProfileName));

            // A group reached by several rows is collected once; any use outside these profiles
            // keeps it.
            var personGroups = rows.Where(t => t.tblGROUP != null && t.tblGROUP.Generated).Select(t => t.tblGROUP).Distinct()
                .Where(g => !others.Any(o => o.refGroup == g.Id)).ToList();
            var accessGroups = rows.Select(t => t.tblAC_ACCESSGROUP).Where(g => g.Generated).Distinct()
                .Where(g => !others.Any(o => o.refAcAccessGroup == g.Id)).ToList();
            var permissionGroups = rows.Select(t => t.tblAC_PERMISSIONGROUP).Where(g => g.Generated).Distinct()
                .Where(g => !others.Any(o => o.refAcPermissionGroup == g.Id)).ToList();

            foreach (var row in rows)
                this.timecardDB.Entry(row).State = EntityState.Deleted;
            foreach (var group in personGroups)
            {
                // The memberships of a generated person group are removed with it, since they
                // point at the group.
                foreach (var member in group.ltblPERSON_GROUPS.ToList())
                    this.timecardDB.Entry(member).State = EntityState.Deleted;
                this.timecardDB.Entry(group).State = EntityState.Deleted;
            }
            foreach (var group in accessGroups)
                this.timecardDB.Entry(group).State = EntityState.Deleted;
            foreach (var group in permissionGroups)
                this.timecardDB.Entry(group).State = EntityState.Deleted;
            // The profile names go as well, so no row of theirs stays behind.
            foreach (var item in profiles)
                this.timecardDB.Entry(item).State = EntityState.Deleted;

            // Nothing reaches the database before this call; its outcome is written into result.
            DbHelper.SaveChanges(this.timecardDB, result, "Fehler beim Löschen der Zutrittslogik", true);
        }
    }
}
