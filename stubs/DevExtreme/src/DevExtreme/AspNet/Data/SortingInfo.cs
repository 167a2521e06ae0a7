// Stand-in for DevExtreme.AspNet.Data.SortingInfo and GroupingInfo (DevExtreme.AspNet.Data): one
// entry of the grid's `sort` or `group` list.
namespace DevExtreme.AspNet.Data
{
    internal class SortingInfo
    {
        internal string Selector { get; set; }

        internal bool Desc { get; set; }

        /// <summary>
        /// For a group: false sends the group's count without its rows.
        /// </summary>
        internal bool IsExpanded { get; set; } = true;
    }
}
