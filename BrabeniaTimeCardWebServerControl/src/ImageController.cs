/*
 * Saves, deletes and serves image files for persons and bookings under the directory configured by
 * the BookingDoc setting. Person pictures go in a PersonnelPictures subfolder and booking images
 * in Terminal/BookingImage, each file named by its numeric id with no extension. The delete
 * actions remove the file first and then set the Image column of the matching database row to
 * null. The read actions return the stored file, or a placeholder image when reading fails or
 * access is refused. Each action carries a TcUserAuthorizationFilter attribute that names the
 * required function and operations.
 */
using Common.Logging;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.WebServer.Filter;
using Brabenia.TimeCard.WebServer.Security;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Brabenia.TimeCard.WebServer.Controllers
{
    public class ImageController : TcDbController
    {
        [TcUserAuthorizationFilter(Function = Function.PersonRights, Operations = Operation.Write | Operation.Create)]
        [HttpPost]
        public async Task<ActionResult> CreatePersonalImage(Container container)
        {
            try
            {
                var size = container.file.ContentLength;
                var path = System.IO.Path.Combine(Webclient.App.Config.Get(Settings.BookingDoc), @"PersonnelPictures");
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The file is named only by the person id, the same name
                // GetPersonalImageByPersonId and DeletePersonalImage build.
                path = System.IO.Path.Combine(path, container.personId.ToString());
                // An empty upload writes nothing but still falls through to the OK response.
                if (container.file.ContentLength > 0)
                {                    
                    // FileMode.Create overwrites any picture already stored for this person.
                    using (var stream = new FileStream(path, FileMode.Create))
                    {
                        await container.file.InputStream.CopyToAsync(stream);
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure, from config lookup to copying, is logged at debug level and
                // answered with status 500.
                log.Debug(m => m("Fehler beim Hochladen des Mitarbeiterbildes: " + exc));
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError);
            }

            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }
        [TcUserAuthorizationFilter(Function = Function.PersonRights, Operations = Operation.Write | Operation.Create)]
        public ActionResult DeletePersonalImage(int personId)
        {
            try
            {
                // File.Delete raises no error when only the file is absent, so the database step
                // still runs for persons without a picture.
                System.IO.File.Delete(Path.Combine(Webclient.App.Config.Get(Settings.BookingDoc), "PersonnelPictures", personId.ToString()));

                using (var db = timecardDB)
                {
                    // Single throws when no person has this id; the catch then returns 500 after
                    // the file is already gone.
                    var person = db.tblPERSON.Single(x => x.Id == personId);
                    person.Image = null;
                    db.SaveChanges();
                }

            }
            catch (Exception exc)
            {
                log.Debug(m => m("Could not delete personal picture from person" + exc.Message));
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError);
            }

            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }
        [TcUserAuthorizationFilter(Function = Function.PersonRights, Operations = Operation.Write | Operation.Create)]
        public ActionResult DeleteBookingImage(int bookingId)
        {
            try
            {
                System.IO.File.Delete(Path.Combine(Webclient.App.Config.Get(Settings.BookingDoc), "Terminal", "BookingImage", bookingId.ToString()));

                using (var db = timecardDB)
                {
                    // Single throws unless exactly one extension row references the booking,
                    // giving a 500 response.
                    var person = db.tblBOOKING_EXT.Single(x => x.refBooking == bookingId);
                    person.Image = null;
                    db.SaveChanges();
                }

            }
            catch (Exception exc)
            {
                log.Debug(m => m("Could not delete booking image from extension: " + exc.Message));
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError);
            }

            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }
        [TcUserAuthorizationFilter(Function = Function.PersonRights, Operations = Operation.Write | Operation.Create)]
        public ActionResult DeleteBookingImages(List<int> bookingIds)
        {
            try
            {
                using (var db = timecardDB)
                {
                    // Only bookings that have an extension row are loaded, so ids without one are
                    // skipped for both the file and the column.
                    var bookings = db.tblBOOKING_EXT.Where(x => bookingIds.Contains(x.refBooking)).ToList();

                    bookings.ForEach(y => y.Image = null);
                    // If one delete throws, SaveChanges is never reached and no Image column is
                    // cleared, though files deleted before it stay deleted.
                    bookings.ForEach(y => System.IO.File.Delete(Path.Combine(Webclient.App.Config.Get(Settings.BookingDoc), "Terminal", "BookingImage", y.refBooking.ToString())));

                    db.SaveChanges();
                }

            }
            catch (Exception exc)
            {
                log.Debug(m => m("Could not delete booking image from extension; " + exc.Message));
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.InternalServerError);
            }

            return new HttpStatusCodeResult(System.Net.HttpStatusCode.OK);
        }
        [TcUserAuthorizationFilter(Function = Function.PersonnelTimeReport, Operations = Operation.Read)]
        public FileResult GetBookingImageByBookingId(int bookingId)
        {


            var wc = Session["Webclient"] as Webclient;
            // These two rights decide which person ids GetAllowedPersons returns for the
            // permission check below.
            var readAll = wc.IsFunctionAllowed(Function.PersonnelTimeReport, Operation.ViewAll);
            var readSuperior = wc.IsFunctionAllowed(Function.PersonnelTimeReport, Operation.ViewSuperior);
            var allowedPeople = Brabenia.TimeCard.WebServer.Data.Models.DbHelper.GetAllowedPersons(this.timecardDB, readAll, readSuperior, false);



            try
            {
                // The booking is reduced to its person id; an unknown booking yields 0, which then
                // goes through the same Contains check.
                var booking = timecardDB.tblBOOKING.Where(t => t.Id == bookingId).Select(t => t.refPerson).DefaultIfEmpty(0).FirstOrDefault();
                if (allowedPeople.Contains(booking))
                {

                    var path = Path.Combine(Webclient.App.Config.Get(Settings.BookingDoc), "Terminal", "BookingImage", bookingId.ToString());
                    // The FileStreamResult disposes the stream after the response is written.
                    return File(new FileStream(path, FileMode.Open), "application/octet-stream");
                }
                else
                {
                    log.Debug(m => m("Kein Recht zum Abrufen des Buchungsbilds " + bookingId.ToString()));
                }
            }
            catch (Exception exc)
            {
                log.Debug(m => m("Fehler beim Abrufen des Buchungsbilds: " + exc.Message));
            }

            // Reached on refused access and on any exception, such as a missing file, so the
            // caller always gets an image.
            return File(Assembly.GetExecutingAssembly().GetManifestResourceStream("Brabenia.TimeCard.WebServer.Content.images.bookingimage.png"), "application/octet-stream");

        }

        [TcUserAuthorizationFilter(Function = Function.PersonRights, Operations = Operation.Read)]
        public FileResult GetPersonalImageByPersonId(int personId)
        {
            try
            {

                var path = Path.Combine(Webclient.App.Config.Get(Settings.BookingDoc), @"PersonnelPictures", personId.ToString());
                // The content type is always image/jpeg, whatever format was uploaded.
                return File(new FileStream(path, FileMode.Open), "image/jpeg");


            }
            catch
            {
                // Any failure, including a person without a stored picture, falls back to the
                // employee.png placeholder.
                var emptyPath = System.IO.Path.Combine(this.Server.MapPath(@"//Content//images"), "employee.png");

                return File(emptyPath, "image/jpeg");
            }
        }


        /// <summary>
        /// Model-bound from the upload post: personId names the target file and file carries the
        /// uploaded content.
        /// </summary>
        public class Container
        {
            public int personId { get; set; }
            public HttpPostedFileBase file { get; set; }
        }

    }
}
