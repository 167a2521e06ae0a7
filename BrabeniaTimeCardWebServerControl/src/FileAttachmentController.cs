/*
 * Handles file attachments for persons: an index page, uploads saved to a per-person folder on
 * disk with a matching database row, edits to an attachment's details, a person picker grouped by
 * department, per-person attachment lists, downloads and deletion. Any action that touches a given
 * person or attachment first checks that person against DbHelper.GetAllowedPersons, using the
 * DFWEdit and DFWSearch rights of the Webclient stored in the session. The database row stores
 * only the bare file name, so download and delete find the file again by looking in the folder
 * from GetAttachmentPath. That folder is resolved once and then cached in the AttachmentPath field
 * for the rest of the controller instance's life.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Data.Models;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    /// <summary>
    /// Besides these class-level filters, every public action carries its own
    /// TcUserAuthorizationFilter naming FileAttachment_Dateianhaenge and the operation that action
    /// needs.
    /// </summary>
    [BrabeniaAuthorize]
    [PerformanceTestFilter]
    public class FileAttachmentController : TcDbController
    {
        /// <summary>
        /// Ein Klasse für den Upload
        /// </summary>
        public class FileUploadClass
        {
            public string FileDescription { get; set; }
        }

        /// <summary>
        /// Cache filled by GetAttachmentPath; once it is non-null, later calls on this instance
        /// return it whatever person id they pass.
        /// </summary>
        string AttachmentPath;

        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Select)]
        public ActionResult Index(String id, int? aId)
        {
            ViewBag.PageName = "Dateianhänge";
            ViewBag.Name = DbHelper.GetCurrentPersonName(timecardDB);
            
            // A Webclient must be in the session under "Webclient"; otherwise the as-cast yields
            // null and the IsFunctionAllowed calls throw. These four flags tell the view which
            // buttons to offer.
            Webclient webclient = Session["Webclient"] as Webclient;
            ViewBag.IsInsertAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge, (Brabenia.TimeCard.WebServer.Security.Operation.Insert));
            ViewBag.IsUpdateAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge, (Brabenia.TimeCard.WebServer.Security.Operation.Update));
            ViewBag.IsDeleteAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge, (Brabenia.TimeCard.WebServer.Security.Operation.Delete));
            ViewBag.IsSelectAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge, (Brabenia.TimeCard.WebServer.Security.Operation.Select));

            // The person id is passed to the view as the string it arrived as, or 0 when absent.
            if (id!=null)
            {
                ViewBag.pId = id;
            }                
            else
            {
                ViewBag.pId = 0;
            }
            // A lifted comparison with null is false, so a null, zero or negative aId all become
            // 0; after an upload the redirect fills it with the new row's id.
            if (aId > 0)
            {
                ViewBag.AttachmentId = aId;
            }
            else
            {
                ViewBag.AttachmentId = 0;
            }

            // The form starts as a new attachment of type Other with an empty description.
            return View(new FileAttachmentView { Id = 0, Filetype = (int)AttachmentType.Other, Filedescription = "" });
        }
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Insert)]
        [HttpPost]
        public ActionResult UploadFile(string personId, string type, string description, HttpPostedFileBase photo)
        {
            // ErrorResult collects a code and text and is handed to DbHelper.SaveChanges; the HTTP
            // results below carry their own messages.
            ErrorResultView ErrorResult = new ErrorResultView() { Code = 0, Text = "Die Datei wurde erfolgreich hochgeladen." };
            int personIdInt = 0;
            int newAttachmentId = 0;

            try
            {
                // Convert.ToInt32 turns a null string into 0, while non-numeric text throws
                // FormatException, which the catch below turns into a 500.
                personIdInt = Convert.ToInt32(personId);
                var person = timecardDB.tblPERSON.Where(t => t.Id == personIdInt).FirstOrDefault();
                if (!IsPersonAllowed(personIdInt))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Keine Berechtigung für den Zugriff!");
                }
                // The upload is read from the request's "file0" form entry, not from the photo
                // parameter.
                HttpPostedFileBase file = Request.Files["file0"]; //Uploaded file
                // Path.GetFileName drops any directory part the client sent, so only the bare name
                // is used for the disk file and the row.
                string fileName = Path.GetFileName(file.FileName);
                // This local variable hides the AttachmentPath field, but GetAttachmentPath fills
                // that field as a side effect.
                string AttachmentPath = GetAttachmentPath(person.Id);
                // The person's folder is created on that person's first upload.
                if (!Directory.Exists(AttachmentPath))
                {
                    Directory.CreateDirectory(AttachmentPath);
                }
                string pathFilename = Path.Combine(AttachmentPath, fileName);
                // A name that already exists in the folder is refused rather than overwritten, so
                // each file name is unique per person folder.
                if (System.IO.File.Exists(pathFilename))
                {
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError, "Fehler beim Hochladen. Eine Datei mit diesem Namen existiert bereits.");
                }

                // Extension without its dot, lowercased, so "Plan.DOCX" gives "docx"; a name with
                // no extension makes GetExtension return an empty string, Substring(1) then
                // throws, and the catch returns a 500.
                string fileExtension = Path.GetExtension(fileName).Substring(1).ToLower();
                string[] allowedOfficeExtension = { "doc", "docx", "xlsx", "xls", "pptx", "ppt", "txt", "odt", "ods" };
                string[] allowedImageExtension = { "jpg", "png", "gif", "bmp" };
                int mimeType = 0;

                // This test looks for ".pdf" anywhere in the name and is case-sensitive, so
                // "a.pdf.txt" counts as PDF, while "A.PDF" goes on to the two lists, matches
                // neither, and is refused.
                if (fileName.Contains(".pdf"))
                {
                    mimeType = (int)AttachmentMimeType.PDF;
                }
                else if (allowedImageExtension.Contains(fileExtension))
                {
                    mimeType = (int)AttachmentMimeType.Image;
                }
                else if (allowedOfficeExtension.Contains(fileExtension))
                {
                    mimeType = (int)AttachmentMimeType.Office;
                }
                else
                {
                    // The refusal reports the browser-supplied content type in ErrorResult and
                    // returns a 500.
                    string contentType = file.ContentType;
                    ErrorResult.Code = 13;
                    ErrorResult.Text = "Fehler beim Hochladen. Dieser Dateityp wird nicht unterstützt: " + contentType;
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError, "Fehler beim Hochladen. Dateityp wird nicht unterstützt.");
                }

                // ContentLength is in bytes and the limit is decimal, so 100,000,000 bytes is
                // accepted and 100,000,001 is refused.
                int fileSize = file.ContentLength;
                int _100MB = 100_000_000;
                if (fileSize > _100MB)
                {
                    ErrorResult.Code = 13;
                    ErrorResult.Text = "Fehler beim Hochladen. Die Datei darf nicht größer als 100 MB sein.";
                    return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError, "Fehler beim Hochladen. Die Datei darf nicht größer als 50 MB sein.");
                }

                string currentPersonName = DbHelper.GetCurrentPersonName(timecardDB);
                // FileSize uses integer division by 1000, so 2,500,123 bytes is stored as 2500.
                // CreateDate keeps only today's date. The type string must be numeric, or
                // Convert.ToInt32 throws into the catch.
                tblFILEATTACHMENT newFileAttachment = new tblFILEATTACHMENT()
                {
                    Filename = fileName,
                    Description = description,
                    eDocumentType = Convert.ToInt32(type),
                    eMimeType = mimeType,
                    CreateDate = DateTime.Today.Date,
                    UploadingUser = currentPersonName,
                    FileSize = fileSize / 1000,
                };
                timecardDB.tblFILEATTACHMENT.Add(newFileAttachment);
                // Attachment and person are linked through the many-to-many tblPERSON collection;
                // the same navigation is used later to find the owner and the folder.
                if (person != null)
                {
                    newFileAttachment.tblPERSON.Add(person);
                }

                // The file is written before the database save, and nothing here removes it if the
                // save fails.
                file.SaveAs(pathFilename);
                DbHelper.SaveChanges(timecardDB, ErrorResult, "Fehler beim Hochladen der Datei", useDatabaseOmitColumnsHack: true);

                // Entity Framework fills Id during the save; it is read only after SaveChanges.
                newAttachmentId = newFileAttachment.Id;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, file I/O or the database ends in a bare 500 with no
                // body text.
                ErrorResult.Code = 10;
                ErrorResult.Text = "Fehler beim Hochladen der Datei " + ex.Message;
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
            }

            // The redirect sends the person and the new attachment id back to Index, which hands
            // them to the view.
            return RedirectToAction("Index", "FileAttachment", new { id = personId, aId = newAttachmentId });
        }
        [HttpPost]
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Insert | Operation.Update)]
        public ActionResult UpdateDetails(FileAttachmentView attachmentDetails)
        {
            // The response echoes the requested id so the client can match the reply to its row.
            ErrorResultView ErrorResult = new ErrorResultView() { Code = 0, Text = "Der Anhang wurde erfolgreich geändert.", Id = attachmentDetails.Id };
            var attachmentFile = timecardDB.tblFILEATTACHMENT.Where(t => t.Id == attachmentDetails.Id).FirstOrDefault();
            // Changes are made only if the row exists and every linked person is allowed; a row
            // with no linked persons passes, because All on an empty collection is true.
            if (attachmentFile != null && attachmentFile.tblPERSON.All(p => IsPersonAllowed(p.Id)))
            {
                attachmentFile.eDocumentType = attachmentDetails.Filetype;
                attachmentFile.Description = attachmentDetails.Filedescription;

                timecardDB.SaveChangesWithoutNotify();
            }
            else
            {
                // Code 12 covers both a missing row and a refused person, with the same text.
                ErrorResult.Code = 12;
                ErrorResult.Text = "Ein Fehler bei der Änderung ist aufgetreten. Der Eintrag konnte nicht in der Datebank gefunden werden.";
            }
            return Content(JsonConvert.SerializeObject(ErrorResult), "application/json");
        }
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Select)]
        [HttpPost]
        public ActionResult GetAttachmentDetails(int Id)
        {
            // Find(...)?. makes the expression null for a missing row, and null == false is false.
            // So this branch runs only when the row exists and some linked person is refused; a
            // missing row falls through and serializes as null too.
            if (timecardDB.tblFILEATTACHMENT.Find(Id)?.tblPERSON.All(p => IsPersonAllowed(p.Id)) == false)
            {
                return Content(JsonConvert.SerializeObject(null), "application/json");
            }
            // The projection is built before the Where, but both go to the database as one query
            // filtered on Id.
            var attachmentFile = timecardDB.tblFILEATTACHMENT
                .Select(t => new FileAttachmentView
                {
                    Id = t.Id,
                    Filename = t.Filename,
                    Filedescription = t.Description,
                    Filetype = t.eDocumentType,
                    FileSize = t.FileSize,
                    UploadingUser = t.UploadingUser,
                })
                .Where(a => a.Id == Id)
                .FirstOrDefault();

            return Content(JsonConvert.SerializeObject(attachmentFile), "application/json");
        }
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Select)]
        public ActionResult GetPersons(DataSourceLoadOptions loadOptions)
        {
            // Builds one flat list for a tree control in which persons and departments share an id
            // space: department ids are offset by deptadd, so group 7 becomes 1,000,007 and cannot
            // clash with a person id.
            int personId = DbHelper.GetCurrentPersonId(timecardDB);
            List<PersonView> attachmentPersons = new List<PersonView>();
            List<PersonView> attachmentPerson = new List<PersonView>();
            List<PersonView> attachmentDepartments = new List<PersonView>();
 
            Webclient webclient = Session["Webclient"] as Webclient;
            int deptadd = 1000000;

            bool isFunctionDFWEditAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge,
                   (Brabenia.TimeCard.WebServer.Security.Operation.DFWEdit));
            bool isFunctionDFWAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge,
                   (Brabenia.TimeCard.WebServer.Security.Operation.DFWSearch));
            var allowedPersons = DbHelper.GetAllowedPersons(timecardDB, isFunctionDFWEditAllowed, isFunctionDFWAllowed, false);
            List<int> depAttachment = new List<int>();
            // The user setting holds a comma-separated list of department ids. Entries that fail
            // to parse or are 0 are dropped, so "3,x,0,12" gives [3, 12], and an empty setting
            // means no filtering.
            string key = "timecard.user.filter.departments.personAttachment";
            var departements = (from t in timecardDB.tblUSERSETTINGS where t.Key == (key) && t.refPerson == personId select t.StringValue).FirstOrDefault();          
            if (!string.IsNullOrEmpty(departements))
            {
                string[] strArray = departements.Split(new char[] { ',' });
                foreach (string t in strArray)
                {
                    int depId = 0;
                    int.TryParse(t, out depId);
                    if (depId != 0)
                    {
                        depAttachment.Add(depId);
                    }
                }
            }
            // Each allowed person costs its own person query, department lookup and
            // personal-number lookup.
            foreach (var personId_ in allowedPersons)
            {
                var person = timecardDB.tblPERSON.AsNoTracking().Where(t => t.Id == personId_).FirstOrDefault();
                if (person != null)
                {
                    string department;
                    // GetDepartment returns the group id as of today and the department name
                    // through the out parameter; a value of 0 or less leaves the person at the top
                    // level with ParentId 0.
                    int refGroup = DbHelper.GetDepartment(timecardDB, person.Id, System.DateTime.Today, out department);
                    int parentId = 0;
                    if (refGroup > 0)
                    {
                        parentId = refGroup + deptadd; //the ids must be unique, otherways the nargins dot't work correct
                    }

                    // The department filter applies only to persons who have a department and only
                    // when the setting listed some; persons without a department are always kept.
                    if(parentId > 0 && depAttachment.Any())
                    {
                        // The offset is removed again so the raw group id can be compared with the
                        // ids from the setting.
                        if (!depAttachment.Contains((parentId - deptadd)))
                        {
                            continue;
                        }
                    }

                    PersonView p = new PersonView
                    {
                        Id = person.Id,
                        PersonNo = person.PersonalNo ?? -1L,
                        PersonNoString = DbHelper.GetPersonalNoString(timecardDB, person.Id),
                        Firstname = person.Firstname,
                        Lastname = person.Surname,
                        Department = department,
                        ParentId = parentId
                    };
                    attachmentPerson.Add(p);
                }
            }
            // Persons without a department come first, in the order the allowed-person list gave
            // them.
            attachmentPersons.AddRange(attachmentPerson.Where(t => t.ParentId == 0));

            {
                // Every group flagged as Department becomes a node with an offset id, sorted by
                // name.
                var departments = timecardDB.tblGROUP.Where(t => t.Department).OrderBy(t => t.Name);
                foreach (var t in departments)
                {
                    PersonView p = new PersonView
                    {
                        Id = t.Id + deptadd,
                        Lastname = t.Name,
                        Firstname = string.Empty,
                        Department = string.Empty,
                        PersonNo = -1,
                        PersonNoString = string.Empty,
                    };
                    p.ParentId = 0;
                    // Only the first entry of tblGROUP1 is used as the parent; groups with none
                    // sit at the top with ParentId 0.
                    var parent = t.tblGROUP1.FirstOrDefault();
                    if (parent != null)
                    {
                        p.ParentId = (int)(parent.Id + deptadd);
                    }
                    attachmentDepartments.Add(p);
                }
            }
            // Departments are visited in name order. For each one that has persons anywhere below
            // it, its direct persons are appended, sorted by surname and then first name.
            foreach (var department in attachmentDepartments)
            {
                if (DepartementHasPersons(attachmentPerson, attachmentDepartments, department))
                {
                    attachmentPersons.AddRange(attachmentPerson.Where(t => t.ParentId == department.Id).OrderBy(t => t.Lastname).ThenBy(t => t.Firstname));
                }
            }

            // DataSourceLoader.Load applies the paging, sorting and filtering the client sent in
            // loadOptions to the finished list.
            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(attachmentPersons, loadOptions)), "application/json");
        }

        /// <summary>
        /// Depth-first search: true if any person has this department as parent, or if any child
        /// department does, recursively. With A (1,000,001) as parent of B (1,000,002) and one
        /// person under B, A returns true through B. The parent links must not form a cycle, or the
        /// recursion does not end.
        /// </summary>
        private bool DepartementHasPersons(List<PersonView> persons, List<PersonView> departemnts, PersonView department)
        {
            if (persons.Where(t => t.ParentId == department.Id).Any())
            {
                return true;
            }
            foreach (var d in departemnts.Where(t => t.ParentId == department.Id))
            {
                if (DepartementHasPersons(persons, departemnts, d))
                {
                    return true;
                }
            }
            return false;
        }

        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Select)]
        public ActionResult GetFileAttachments(int PersonId, DataSourceLoadOptions loadOptions)
        {
            List<FileAttachmentView> attachments = new List<FileAttachmentView>();

            // An unknown or refused person gives an empty list rather than an error.
            var person = timecardDB.tblPERSON.AsNoTracking().Where(p => p.Id == PersonId).FirstOrDefault();
            if (person != null && IsPersonAllowed(person.Id))
            {
                attachments = person.tblFILEATTACHMENT.Select(t =>
                new FileAttachmentView
                {
                    Id = t.Id,
                    Filename = t.Filename,
                    CreateDate = t.CreateDate,
                    Filetype = t.eDocumentType,
                }).ToList();
            }
            
            // Maps each type value to its German label; Other and any value outside the switch
            // both show "-".
            foreach(var a in attachments)
            {
                switch((AttachmentType)a.Filetype)
                {
                    case AttachmentType.Application: a.FiletypeString = "Bewerbung"; break;
                    case AttachmentType.Certificate: a.FiletypeString = "Zeugnis"; break;
                    case AttachmentType.Sickcertificate: a.FiletypeString = "Arbeitsunfähigkeitsbescheinigung"; break;
                    case AttachmentType.Contract: a.FiletypeString = "Vertragsdokument"; break;
                    case AttachmentType.DriverLicense: a.FiletypeString = "Führerschein"; break;
                    case AttachmentType.EmployeeInfo: a.FiletypeString = "Mitarbeiterinformationen"; break;
                    case AttachmentType.GeneralCertificate: a.FiletypeString = "Allgemeine Bescheinigung"; break;
                    case AttachmentType.Insurance: a.FiletypeString = "Versicherungsdokument"; break;
                    case AttachmentType.Other: a.FiletypeString = "-"; break;
                    case AttachmentType.Protocol: a.FiletypeString = "Protokoll"; break;
                    case AttachmentType.Qualification: a.FiletypeString= "Zertifikat/Qualifizierung"; break;
                    case AttachmentType.SalaryInfo: a.FiletypeString = "Gehaltsinformation"; break;
                    case AttachmentType.WorkCertificate: a.FiletypeString = "Arbeitszeugnis"; break;
                    default: a.FiletypeString = "-"; break;
                }
            }

            return Content(JsonConvert.SerializeObject(DataSourceLoader.Load(attachments, loadOptions)), "application/json");
        }
        [HttpGet]
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Select)]
        public ActionResult GetAttachment(int AttachmentId)
        {
            Webclient webclient = Session["Webclient"] as Webclient;
            bool isFunctionDFWEditAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge,
                 (Brabenia.TimeCard.WebServer.Security.Operation.DFWEdit));
            bool isFunctionDFWAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge,
                   (Brabenia.TimeCard.WebServer.Security.Operation.DFWSearch));

            // Find checks the context's tracked entities before querying the database.
            var FileAttachmentFile = timecardDB.tblFILEATTACHMENT.Find(AttachmentId);
            if (FileAttachmentFile == null)
            {
                return HttpNotFound("Der Pfad zur Datei ist nicht in der Datenbank hinterleg.");
            }

            // The first linked person decides access and the folder; the code assumes at least one
            // linked person, since .Id on a null FirstOrDefault would throw.
            int personId = FileAttachmentFile.tblPERSON.FirstOrDefault().Id;
            var allowedPersons = DbHelper.GetAllowedPersons(timecardDB, isFunctionDFWEditAllowed, isFunctionDFWAllowed, false);
            // A refused person gets a 404 with the no-access text, not a 403.
            if (!allowedPersons.Contains(personId))
            {
                return HttpNotFound("Keine Berechtigung für den Zugriff!");
            }

            string Folderpath = GetAttachmentPath(FileAttachmentFile.tblPERSON.FirstOrDefault().Id);
            string filepath = null;
            if (Folderpath != null)
            {
                // The stored file name is used as the search pattern for Directory.GetFiles, and
                // the first match is served.
                filepath = Directory.GetFiles(Folderpath, FileAttachmentFile.Filename).FirstOrDefault();
            }

            if (filepath != null)
            {
                byte[] fileBytes = null;

                fileBytes = System.IO.File.ReadAllBytes(filepath);
                // The content type comes from substring tests on the name: PDF is shown inline,
                // both .jpg and .png are sent as image/jpeg, and anything else is sent with the
                // file name so the browser saves it.
                if (FileAttachmentFile.Filename.Contains(".pdf") || FileAttachmentFile.Filename.Contains(".PDF"))
                    return File(fileBytes, "application/pdf");
                else if (FileAttachmentFile.Filename.Contains(".jpg") || FileAttachmentFile.Filename.Contains(".png") || FileAttachmentFile.Filename.Contains(".JPG") || FileAttachmentFile.Filename.Contains(".PNG"))
                    return File(fileBytes, "image/jpeg");
                else // Download everything else
                    return File(fileBytes, "application/download-me", FileAttachmentFile.Filename);
            }
            else
            {
                return HttpNotFound("Die Datei konnte nicht im angegebenen Pfad gefunden werden.");
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        [TcUserAuthorizationFilter(Function = Function.FileAttachment_Dateianhaenge, Operations = Operation.Delete)]
        public ActionResult DeleteFileAttachment(int AttachmentId)
        {
            // This action requires an anti-forgery token and always answers with JSON. Code 11
            // marks a missing row, a refused person or a missing folder.
            ErrorResultView ErrorResult = new ErrorResultView() { Code = 0, Text = "Der ausgewählte Dateianhang wurde gelöscht." };
            var FileAttachmentFile = timecardDB.tblFILEATTACHMENT.Find(AttachmentId);
            if (FileAttachmentFile == null)
            {
                ErrorResult.Code = 11;
                ErrorResult.Text = "Zu löschender Anhang existiert in der Datenbank nicht mehr.";
                return Content(JsonConvert.SerializeObject(ErrorResult), "application/json");
            }
            // Deletion requires every linked person to be allowed, the same rule UpdateDetails
            // uses.
            if (!FileAttachmentFile.tblPERSON.All(p => IsPersonAllowed(p.Id)))
            {
                ErrorResult.Code = 11;
                ErrorResult.Text = "Keine Berechtigung für den Zugriff!";
                return Content(JsonConvert.SerializeObject(ErrorResult), "application/json");
            }
            try
            {
                // Every file in the person's folder that matches the stored name as a search
                // pattern is deleted before the row is removed.
                string[] Folderpath = Directory.GetFiles(GetAttachmentPath(FileAttachmentFile.tblPERSON.FirstOrDefault().Id), FileAttachmentFile.Filename);
                foreach (var filepath in Folderpath)
                {
                    System.IO.File.Delete(filepath);
                }
                // Marking the entry Deleted removes the row and its person links on save.
                timecardDB.Entry(FileAttachmentFile).State = System.Data.Entity.EntityState.Deleted;
                DbHelper.SaveChanges(timecardDB, ErrorResult, "Datei wurde gelöscht.", useDatabaseOmitColumnsHack: true);
            }
            catch (DirectoryNotFoundException)
            {
                timecardDB.Entry(FileAttachmentFile).State = System.Data.Entity.EntityState.Deleted;
                DbHelper.SaveChanges(timecardDB, ErrorResult, "Datei wurde gelöscht.", useDatabaseOmitColumnsHack: true);
                ErrorResult.Code = 11;
                ErrorResult.Text = "Die Datei existiert nicht im angegebenen Pfad. Die Verknüpfung in der Datenbank wurde erfolgreich gelöscht.";
            }

            return Content(JsonConvert.SerializeObject(ErrorResult), "application/json");
        }

        /// <summary>
        /// Helper function to remove all illegal chars in file path
        /// </summary>
        /// <param name="pPath">file path</param>
        /// <returns>return cleanded filepath</returns>
        private string removeAllIllegalCharsInPath(string pPath)
        {
            string lPath = pPath;
            // Removes each of the nine characters, so "12_Ann/Lee" becomes "12_AnnLee"; no other
            // character is changed.
            foreach (char c in "<>\":/\\|?*".ToCharArray())
            {
                lPath = lPath.Replace(c.ToString(), "");
            }

            return lPath;
        }

        private bool IsPersonAllowed(int personId)
        {
            // Rebuilds the allowed-person list on every call, so an All over linked persons
            // computes it once per person.
            Webclient webclient = Session["Webclient"] as Webclient;
            bool isFunctionDFWEditAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge,
                 (Brabenia.TimeCard.WebServer.Security.Operation.DFWEdit));
            bool isFunctionDFWAllowed = webclient.IsFunctionAllowed(Function.FileAttachment_Dateianhaenge,
                   (Brabenia.TimeCard.WebServer.Security.Operation.DFWSearch));
            return DbHelper.GetAllowedPersons(timecardDB, isFunctionDFWEditAllowed, isFunctionDFWAllowed, false).Contains(personId);
        }

        private string GetAttachmentPath(int personId)
        {
            // The person is loaded before the cache check, so an unknown id still costs one query
            // even when the cached path is returned.
            var person = timecardDB.tblPERSON.Where(t => t.Id == personId).FirstOrDefault();
            if(AttachmentPath == null)
            {
                // The first row of viewSettingsKeyname names the settings key, and tblSETTINGS
                // holds the base directory under that key; if there is no such setting, null is
                // returned and the field stays null.
                var setting = timecardDB.viewSettingsKeyname.FirstOrDefault().KeyFileAttachmentPath;
                var settingPath = timecardDB.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(setting));

                if (settingPath != null)
                {
                     string baseAttachementPath = Path.Combine(settingPath.StringValue, "Person");
                     string OldPersonFolder = null;
                    if (System.IO.Directory.Exists(baseAttachementPath))
                    {
                        string PersonId = person.Id.ToString();
                        PersonId = removeAllIllegalCharsInPath(PersonId);
                        // The pattern "<id>_*" finds an existing folder by id alone, so for id 12
                        // "12_AnnLee" matches but "120_Bob" does not; a renamed person keeps their
                        // old folder.
                        OldPersonFolder = System.IO.Directory.GetDirectories(baseAttachementPath, PersonId + "_*").FirstOrDefault();
                    }
                    
                    if (OldPersonFolder == null)
                    {
                        // A new folder name joins id, first name and surname with no separator
                        // between the names, such as "12_AnnLee"; the folder is not created here
                        // but on the first upload.
                        string currentPersonName = person.Id.ToString() + "_" + person.Firstname + person.Surname;
                        currentPersonName = removeAllIllegalCharsInPath(currentPersonName);
                        AttachmentPath = Path.Combine(settingPath.StringValue, "Person", currentPersonName);
                    }
                    else
                    {
                        AttachmentPath = OldPersonFolder;
                    }
                }
            }
            return AttachmentPath;
        }
    }
}
