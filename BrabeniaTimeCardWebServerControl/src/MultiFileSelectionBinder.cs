/*
 * Model binder for the multi-file upload: it copies the shared upload validation settings and sets
 * the shared completion handler when it is created, before any files are bound.
 */
using System.Web;
using DevExpress.Web.Mvc;
using Brabenia.TimeCard.Helpers;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
    {
    public class MultiFileSelectionBinder : DevExpressEditorsBinder
        {
        public MultiFileSelectionBinder()
            {
            UploadControlBinderSettings.ValidationSettings.Assign(UploadControlHelper.UploadValidationSettings);
            UploadControlBinderSettings.FileUploadCompleteHandler = UploadControlHelper.ucMultiSelection_FileUploadComplete;
            }
        }

    }
