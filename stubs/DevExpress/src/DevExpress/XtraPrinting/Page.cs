// Stand-in for DevExpress.XtraPrinting.Page (DevExpress XtraPrinting): a page of a created report
// document. The stand-in creates no documents, so no page is ever made.
namespace DevExpress.XtraPrinting
{
    public class Page
    {
    }
}
