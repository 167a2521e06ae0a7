namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A row of an access profile: the persons of the group may pass the entrances of the
    /// entrance group at the times of the permission group.
    /// </summary>
    public partial class ltblAC_PROFILE
    {
        public int Id { get; set; }
        public int? refGroup { get; set; }
        public int refACProfileName { get; set; }
        public int refAcAccessGroup { get; set; }
        public int refAcPermissionGroup { get; set; }

        public virtual tblGROUP tblGROUP { get; set; }
        public virtual tblAC_PROFILENAME tblAC_PROFILENAME { get; set; }
        public virtual tblAC_ACCESSGROUP tblAC_ACCESSGROUP { get; set; }
        public virtual tblAC_PERMISSIONGROUP tblAC_PERMISSIONGROUP { get; set; }
    }
}
