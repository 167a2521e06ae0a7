/*
 * Checks the home pages, the rights checks, favourites, deputy sign-in and the version pages
 * against one shared web application. The constructor resets the application before each test,
 * fetches the start page, and then adds a user 'meier' (person 3) with profile 2. Profile 2 starts
 * with only one right. Tests widen that right through Allow, sign Meier in with a fresh Browser,
 * and compare her results with the admin's.
 */
using System;
using System.Collections.Generic;
using Brabenia.TimeCard.WebServer.Models;
using Brabenia.TimeCard.WebServer.Security;
using Xunit;
using Home = Brabenia.TimeCard.Home.Home;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    public class HomeTests
    {
        /// <summary>
        /// One application instance is shared by every test, so each constructor must reset it
        /// before adding its own rows.
        /// </summary>
        private readonly WebApplication app = WebApplication.Instance;

        public HomeTests()
        {
            // Resets the installation first, so the rows below never collide with rows from an
            // earlier test.
            app.NewInstallation();
            new Browser().Get("/");
            // An employee (person 3) whose profile allows only the personnel management.
            app.Execute("INSERT INTO tblPERSON (Id, Firstname, Surname, refRegion) VALUES (3, 'Maria', 'Meier', 1)");
            // Profile 2 is the one that Grant and Allow extend, and the user row below links to
            // it.
            app.Execute("INSERT INTO tblUSERPROFILE (Id, Name) VALUES (2, 'Mitarbeiter')");
            app.Grant(2, Function.PersonManagement, Operation.Show);
            // Stores the password through the same hash function the application checks with, so
            // SignIn("meier", "geheim") succeeds.
            app.Execute("INSERT INTO tblUSER (UserName, refPerson, PasswordHash, refUserProfile) VALUES ('meier', 3, @p0, 2)", Brabenia.TimeCard.EntityFramework.UserPassword.Hash("geheim"));
        }

        /// <summary>
        /// Adds rights to profile 2, so every test that calls it changes what Meier may do.
        /// </summary>
        private void Allow(Function function, Operation operations)
        {
            app.Grant(2, function, operations);
        }

        /// <summary>
        /// The lowercase property matches the "data" key of the JSON lists the favourite endpoints
        /// return.
        /// </summary>
        private class Favorites
        {
            public List<FavoriteView> data { get; set; }
        }

        [Fact]
        public void HomepageAndMenuShowWhatTheRightsAllow()
        {
            var meier = new Browser();
            meier.SignIn("meier", "geheim");
            string page = meier.Get("/Home/Homepage").Text;
            Assert.Contains("Meier, Maria", page);
            Assert.Contains(Home.ManagePersonsTitle, page);
            Assert.Contains(Home.ChangePasswordTitle, page);
            // Profile 2 has no right for the advanced settings, so Meier's page lacks them while
            // the admin's page shows them.
            Assert.DoesNotContain(Home.AdvancedSettingsTitle, page);

            var admin = new Browser();
            admin.SignIn("admin", "admin");
            Assert.Contains(Home.AdvancedSettingsTitle, admin.Get("/Home/Homepage").Text);
        }

        [Fact]
        public void MissingRightLeadsToTheMissingRightsPage()
        {
            var meier = new Browser();
            meier.SignIn("meier", "geheim");
            // Without the JSON flag, a refused request is answered with a redirect to the
            // missing-rights page.
            var refused = meier.Post("/Home/ChangeFavorite", new { id = 4, info = "", state = 0 });
            // The name is the runtime's name of the function's number, which has several.
            Assert.Equal("/Home/MissingRights?function=" + Function.NTFC_HOMEPAGEFAVORITESETTINGS + "&operation=%C3%84ndern", refused.Location);
            Assert.Contains(Function.NTFC_HOMEPAGEFAVORITESETTINGS.ToString(), meier.Get(refused.Location).Text);
            // The same request sent with the JSON flag is refused with status 403 instead of a
            // redirect.
            Assert.Equal(403, meier.Post("/Home/ChangeFavorite", new { id = 4, info = "", state = 0 }, true).Status);

            // A browser that has not signed in is redirected to the login page.
            Assert.StartsWith("/Home/Login", new Browser().Get("/Home/Homepage").Location);
        }

        [Fact]
        public void FavouritesAreChangedRemovedListedAndAddedAgain()
        {
            // Changing favourites needs both operations, combined here as flags.
            Allow(Function.NTFC_HOMEPAGEFAVORITESETTINGS, Operation.READ | Operation.MODIFY);
            var meier = new Browser();
            meier.SignIn("meier", "geheim");
            int personnel = (int)Favorite.PersonManagement;

            Assert.Equal(0, meier.Json<ErrorResultView>(meier.Post("/Home/ChangeFavorite", new { id = personnel, info = "Neue Kollegin anlegen", state = 1 }, true)).Code);
            Assert.Contains("Neue Kollegin anlegen", meier.Get("/Home/Homepage").Text);
            // Changing the personnel favourite's text leaves category 10 with no deleted
            // favourites.
            Assert.Empty(meier.Json<Favorites>(meier.Get("/Home/GetDeletedFavorites?category=10", true)).data);

            // After the delete, the favourite is listed as deleted and the homepage offers
            // showDeleted(10).
            Assert.Equal(0, meier.Json<ErrorResultView>(meier.Post("/Home/DeleteFavorite", new { Id = personnel, IsHomepage = true }, true)).Code);
            var removed = meier.Json<Favorites>(meier.Get("/Home/GetDeletedFavorites?category=10", true)).data;
            Assert.Equal(personnel, Assert.Single(removed).Id);
            Assert.Contains("showDeleted(10)", meier.Get("/Home/Homepage").Text);

            // Adding it back with state 2 empties the deleted list again.
            Assert.Equal(0, meier.Json<ErrorResultView>(meier.Post("/Home/AddFavorite", new { Id = personnel, state = 2 }, true)).Code);
            Assert.Empty(meier.Json<Favorites>(meier.Get("/Home/GetDeletedFavorites?category=10", true)).data);
            // Adding the deputy favourite yields code 11 rather than 0.
            Assert.Equal(11, meier.Json<ErrorResultView>(meier.Post("/Home/AddFavorite", new { Id = (int)Favorite.Deputy, state = 1 }, true)).Code);
        }

        [Fact]
        public void DeputyActsWithTheRightsOfTheRepresentedPerson()
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Person 3 deputises for person 2 on today only, with From and To both at midnight
            // today.
            app.Execute("INSERT INTO tblDEPUTY (refPerson, refPersonDeputy, \"From\", \"To\", OnlyAbsentDays) VALUES (2, 3, @p0 || ' 00:00:00', @p0 || ' 00:00:00', 0)", today);
            var meier = new Browser();
            // Because of that row, Meier's sign-in redirects to the deputy page, which names the
            // represented Administrator.
            Assert.StartsWith("/Home/Deputy", meier.SignIn("meier", "geheim").Location);
            Assert.Contains("Administrator", meier.Get("/Home/Deputy").Text);

            // Id 1 yields code 10, while id 2 (the represented person) yields 0 and gives Meier
            // the advanced settings.
            Assert.Equal(10, meier.Json<ErrorResultView>(meier.Get("/Home/SetDeputy?IdDeputy=1", true)).Code);
            Assert.Equal(0, meier.Json<ErrorResultView>(meier.Get("/Home/SetDeputy?IdDeputy=2", true)).Code);
            Assert.Contains(Home.AdvancedSettingsTitle, meier.Get("/Home/Homepage").Text);

            // With OnlyAbsentDays set, taking on person 2's rights fails with 11 until person 2
            // has a finished, approved absence for today.
            app.Execute("UPDATE tblDEPUTY SET OnlyAbsentDays = 1");
            var again = new Browser();
            again.SignIn("meier", "geheim");
            Assert.Equal(11, again.Json<ErrorResultView>(again.Get("/Home/SetDeputy?IdDeputy=2", true)).Code);
            app.Execute("INSERT INTO tblABSAPP (refPerson, refAbsence, \"Begin\", \"End\", Finished, Approved) VALUES (2, 1, @p0 || ' 00:00:00', @p0 || ' 00:00:00', 1, 1)", today);
            Assert.Equal(0, again.Json<ErrorResultView>(again.Get("/Home/SetDeputy?IdDeputy=2", true)).Code);
        }

        [Fact]
        public void VersionAboutAndErrorPages()
        {
            var browser = new Browser();
            // Version and MinAppVersion are read without signing in, while About and the version
            // history need the admin.
            Assert.Equal("26.2.8.0", browser.Json<VersionView>(browser.Get("/Home/Version")).Version);
            Assert.Equal("1.0.0", browser.Json<VersionView>(browser.Get("/Home/MinAppVersion")).Version);
            Assert.Contains("Kaputt", browser.Get("/Home/Error?Error=Kaputt").Text);

            browser.SignIn("admin", "admin");
            Assert.Contains("26.2.8", browser.Get("/Home/About").Text);
            var history = browser.Json<List<VersionHistoryView>>(browser.Get("/Home/GetVersionHistory"));
            Assert.Equal("26.2.8", Assert.Single(history).Version);
            Assert.Contains("keine gültige Lizenz", browser.Get("/Home/NoLicence").Text);
        }
    }
}
