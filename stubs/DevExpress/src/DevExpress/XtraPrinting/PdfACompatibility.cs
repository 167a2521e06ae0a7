// Stand-in for DevExpress.XtraPrinting.PdfACompatibility (DevExpress XtraPrinting): the PDF/A level
// of an export.
namespace DevExpress.XtraPrinting
{
    public enum PdfACompatibility
    {
        None,
        PdfA3a
    }
}
