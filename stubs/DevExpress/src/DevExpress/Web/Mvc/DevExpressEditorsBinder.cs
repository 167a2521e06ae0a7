// Stand-in for DevExpress.Web.Mvc.DevExpressEditorsBinder (DevExpress ASP.NET MVC): binds the files
// posted under an action parameter's name to UploadedFile objects; everything else binds as usual.
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using DevExpress.Web.Mvc.BinderSettings;

namespace DevExpress.Web.Mvc
{
    public class DevExpressEditorsBinder : DefaultModelBinder
    {
        public UploadControlBinderSettings UploadControlBinderSettings { get; } = new UploadControlBinderSettings();

        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var type = bindingContext.ModelType;
            bool many = type != typeof(object) && type.IsAssignableFrom(typeof(UploadedFile[]));
            if (!many && type != typeof(UploadedFile))
                return base.BindModel(controllerContext, bindingContext);

            long maxSize = UploadControlBinderSettings.ValidationSettings.MaxFileSize;
            var posted = controllerContext.HttpContext.Request.Files;
            var files = new List<UploadedFile>();
            // By index: Mono's file collection has no GetMultiple. A file input left empty posts a
            // part without a file name.
            for (int i = 0; i < posted.Count; i++)
            {
                if (posted.GetKey(i) != bindingContext.ModelName || string.IsNullOrEmpty(posted[i].FileName))
                    continue;
                var file = new UploadedFile(posted[i], maxSize == 0 || posted[i].ContentLength <= maxSize);
                UploadControlBinderSettings.FileUploadCompleteHandler?.Invoke(this, new FileUploadCompleteEventArgs(file));
                files.Add(file);
            }
            return many ? (object)files.ToArray() : files.FirstOrDefault();
        }
    }
}
