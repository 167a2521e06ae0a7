using System;
using System.IO;
using DevExpress.Web;

namespace Brabenia.TimeCard.Helpers
{
    /// <summary>
    /// Validation and completion of the multi-file upload of terminal booking files
    /// (MultiFileSelectionBinder, TerminalImportController.MultiSelectionUpload).
    /// </summary>
    public static class UploadControlHelper
    {
        /// <summary>
        /// Files up to 4 MB, the request size ASP.NET accepts by default; any file type.
        /// </summary>
        public static readonly UploadControlValidationSettings UploadValidationSettings = new UploadControlValidationSettings
        {
            MaxFileSize = 4 * 1024 * 1024
        };

        /// <summary>
        /// Stores each valid file in the temp folder under a name of its own, so that the action
        /// reads it from FileNameInStorage. Invalid files are not stored.
        /// </summary>
        public static void ucMultiSelection_FileUploadComplete(object sender, FileUploadCompleteEventArgs e)
        {
            if (!e.UploadedFile.IsValid)
                return;

            string folder = Path.Combine(Path.GetTempPath(), "Uploads");
            Directory.CreateDirectory(folder);
            e.UploadedFile.SaveAs(Path.Combine(folder, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(e.UploadedFile.FileName)));
        }
    }
}
