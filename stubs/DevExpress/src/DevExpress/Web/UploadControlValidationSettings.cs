// Stand-in for DevExpress.Web.UploadControlValidationSettings (DevExpress ASP.NET): what an
// uploaded file must keep to.
namespace DevExpress.Web
{
    public class UploadControlValidationSettings
    {
        /// <summary>
        /// In bytes; 0 allows any size.
        /// </summary>
        public long MaxFileSize { get; set; }

        public void Assign(UploadControlValidationSettings source)
        {
            MaxFileSize = source.MaxFileSize;
        }
    }
}
