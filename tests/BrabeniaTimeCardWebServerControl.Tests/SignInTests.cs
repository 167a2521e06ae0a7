/*
 * Drives the sign-in flows of the web application with fresh browser sessions: password sign-in on
 * the form and on the name-first path, lockout after failed attempts, second-factor codes, the
 * JSON sign-in for apps, password change, directory sign-in and sign-in through an external
 * service with a one-time key. The constructor resets the shared application for each test. The
 * assembly attribute turns off parallel runs, since all test classes use one application instance
 * and its database. Settings and second-factor secrets go in with raw SQL before the requests that
 * depend on them.
 */
using System;
using System.Linq;
using Brabenia.TimeCard.Core.Totp;
using Brabenia.TimeCard.WebServer.Models;
using Xunit;
using Home = Brabenia.TimeCard.Home.Home;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeniaTimeCardWebServerControl.Tests
{
    public class SignInTests
    {
        private readonly WebApplication app = WebApplication.Instance;

        public SignInTests()
        {
            // Resets the data, because lockouts, secrets and password changes from one test would
            // otherwise reach the next.
            app.NewInstallation();
        }

        [Fact]
        public void PasswordSignInByNameFirstThenSignOut()
        {
            var browser = new Browser();
            // Signed out, the first request is redirected to the login page; the other tests also
            // make this request before posting.
            var first = browser.Get("/");
            Assert.Equal(302, first.Status);
            Assert.StartsWith("/Home/Login", first.Location);

            // The name-first step answers with a page that points to the password step.
            var asked = browser.Post("/Home/CheckLoginByUsername?returnURL=%2F", new { Username = "admin" });
            Assert.Contains("/Home/CheckLoginPassword", asked.Text);

            var wrong = browser.Post("/Home/CheckLoginPassword?returnUrl=%2F", new { Username = "admin", Password = "falsch" });
            Assert.Contains(Home.PasswordWrong, wrong.Text);
            Assert.False(browser.SignedIn);

            // The first administrator has to change the password at the first sign-in.
            var signedIn = browser.Post("/Home/CheckLoginPassword?returnUrl=%2F", new { Username = "admin", Password = "admin" });
            // The redirect goes to the password change page with sender=1, and the session is
            // already signed in.
            Assert.Equal("/Home/ChangePassword?sender=1", signedIn.Location);
            Assert.True(browser.SignedIn);
            Assert.Contains("Administrator", browser.Get("/Home/Homepage").Text);

            // After logout the homepage redirects to the login page again.
            var signedOut = browser.Post("/Home/Logout", new { });
            Assert.Equal("/Home/Login", signedOut.Location);
            Assert.False(browser.SignedIn);
            Assert.StartsWith("/Home/Login", browser.Get("/Home/Homepage").Location);
        }

        [Fact]
        public void SignInRefusesMissingNameUnknownUserAndLocksAfterFailures()
        {
            var browser = new Browser();
            browser.Get("/");
            Assert.Contains(Home.UsernameMissing, browser.Post("/Home/Login", new { Username = "", Password = "x" }).Text);
            Assert.Contains(Home.UserUnknown, browser.Post("/Home/Login", new { Username = "niemand", Password = "x" }).Text);
            Assert.Contains("Der eingegebene Benutzername ist unbekannt", browser.Post("/Home/CheckLoginByUsername", new { Username = "niemand" }).Text);

            // Five wrong passwords in a row; the sixth attempt is refused with the lock message
            // even with the right password.
            for (int i = 0; i < 5; i++)
                browser.Post("/Home/Login", new { Username = "admin", Password = "falsch" });
            Assert.Contains(Home.LoginInvalidCount, browser.Post("/Home/Login", new { Username = "admin", Password = "admin" }).Text);
            Assert.False(browser.SignedIn);
        }

        [Fact]
        public void SecondFactorIsAskedForAndACodeCountsOnce()
        {
            // RFC 6238's test vectors for SHA-1 and SHA-256 at 59 seconds.
            var at59 = new DateTime(1970, 1, 1, 0, 0, 59, DateTimeKind.Utc);
            Assert.Equal("94287082", new Totp(Base32.Encode(System.Text.Encoding.ASCII.GetBytes("12345678901234567890")), "timeCard", 30, Digest.Sha1, 8).At(at59));
            Assert.Equal("46119246", new Totp(Base32.Encode(System.Text.Encoding.ASCII.GetBytes("12345678901234567890123456789012")), "timeCard", 30, Digest.Sha256, 8).At(at59));

            var browser = new Browser();
            browser.Get("/");
            string secret = Base32.Random(20);
            // @p0 binds the secret; Required=1 makes the second factor mandatory for admin.
            app.Execute("INSERT INTO tblUSER_TOTP (refUser, Secret, Required) SELECT Id, @p0, 1 FROM tblUSER WHERE UserName = 'admin'", secret);

            // The right password alone gives a form with a Token field and no sign-in.
            var asked = browser.Post("/Home/Login", new { Username = "admin", Password = "admin" });
            Assert.Contains("name=\"Token\"", asked.Text);
            Assert.False(browser.SignedIn);

            var totp = new Totp(secret);
            // Codes for the previous, current and next 30-second step; the wrong code is picked
            // outside them so no accepted step can match it.
            var valid = new[] { -30, 0, 30 }.Select(s => totp.At(DateTime.UtcNow.AddSeconds(s))).ToList();
            string wrongCode = new[] { "111111", "222222", "333333", "444444" }.First(c => !valid.Contains(c));
            // Only name and token are sent; this works in the same browser that passed the
            // password step before.
            Assert.Contains(Home.TotpWrong, browser.Post("/Home/Login", new { Username = "admin", Token = wrongCode }).Text);
            Assert.False(browser.SignedIn);

            string code = totp.At(DateTime.UtcNow);
            Assert.Equal(302, browser.Post("/Home/Login", new { Username = "admin", Token = code }).Status);
            Assert.True(browser.SignedIn);

            // The same code once more, this time on the path that asks for the user name first.
            var again = new Browser();
            again.Get("/");
            again.Post("/Home/CheckLoginByUsername", new { Username = "admin" });
            Assert.Contains("/Home/CheckLoginTOTP", again.Post("/Home/CheckLoginPassword", new { Username = "admin", Password = "admin" }).Text);
            // The code accepted above is refused when used a second time.
            Assert.Contains(Home.TotpUsed, again.Post("/Home/CheckLoginTOTP", new { Username = "admin", Token = code }).Text);
            Assert.False(again.SignedIn);
        }

        [Fact]
        public void WrongCodesCountOnAcrossSessionsUntilTheSignInIsLocked()
        {
            new Browser().Get("/");
            string secret = Base32.Random(20);
            app.Execute("INSERT INTO tblUSER_TOTP (refUser, Secret, Required) SELECT Id, @p0, 1 FROM tblUSER WHERE UserName = 'admin'", secret);
            var totp = new Totp(secret);
            // Four steps, from -30 to +60 seconds, are excluded so the wrong code stays wrong
            // while the loop runs.
            var valid = new[] { -30, 0, 30, 60 }.Select(s => totp.At(DateTime.UtcNow.AddSeconds(s))).ToList();
            string wrongCode = new[] { "111111", "222222", "333333", "444444", "555555" }.First(c => !valid.Contains(c));
            // Each failure comes from a new browser, so the count must be kept for the user, not
            // the session.
            for (int i = 0; i < 5; i++)
            {
                var browser = new Browser();
                browser.Get("/");
                Assert.Contains(Home.TotpWrong, browser.Post("/Home/Login", new { Username = "admin", Password = "admin", Token = wrongCode }).Text);
            }
            var last = new Browser();
            last.Get("/");
            // After five wrong codes even a correct code is refused with the lock message.
            Assert.Contains(Home.LoginInvalidCount, last.Post("/Home/Login", new { Username = "admin", Password = "admin", Token = totp.At(DateTime.UtcNow) }).Text);
            Assert.False(last.SignedIn);
        }

        /// <summary>
        /// Posts user, password and token to the JSON sign-in and returns only the result code.
        /// </summary>
        private int AppCode(Browser browser, string user, string password, string token = null)
        {
            return browser.Json<ErrorResultView>(browser.Post("/Home/LoginAPI", new { user, password, token })).Code;
        }

        [Fact]
        public void AppSignInAnswersWithItsCodes()
        {
            var browser = new Browser();
            browser.Get("/");
            // Codes: empty user 10, empty password 12, unknown user 22, wrong password 21, success
            // 1.
            Assert.Equal(10, AppCode(browser, "", "x"));
            Assert.Equal(12, AppCode(browser, "admin", ""));
            Assert.Equal(22, AppCode(browser, "niemand", "x"));
            Assert.Equal(21, AppCode(browser, "admin", "falsch"));
            Assert.Equal(1, AppCode(browser, "admin", "admin"));
            Assert.True(browser.SignedIn);
            // A token for a mail name no user has gives 27; after admin gets that name the same
            // call gives 20.
            Assert.Equal(27, AppCode(browser, "jemand@firma.example", null, "token"));

            app.Execute("UPDATE tblUSER SET EntraUserName = 'admin@firma.example' WHERE UserName = 'admin'");
            Assert.Equal(20, AppCode(browser, "admin@firma.example", null, "token"));
            app.Execute("INSERT INTO tblUSER_TOTP (refUser, Secret, Required) SELECT Id, @p0, 1 FROM tblUSER WHERE UserName = 'admin'", Base32.Random(20));
            // With a required second factor the right password gives 14 instead of 1.
            Assert.Equal(14, AppCode(browser, "admin", "admin"));

            // The app itself sends the name and the password to the name-first sign-in.
            var appClient = new Browser("timeCard 10.4 (Android)");
            appClient.Get("/");
            // The secret is removed first so that this sign-in needs no code.
            app.Execute("DELETE FROM tblUSER_TOTP");
            var signedIn = appClient.Post("/Home/CheckLoginByUsername", new { Username = "admin", Password = "admin" });
            Assert.Equal(302, signedIn.Status);
            Assert.True(appClient.SignedIn);
        }

        [Fact]
        public void ChangedPasswordIsTheOneThatSignsIn()
        {
            var browser = new Browser();
            browser.SignIn("admin", "admin");
            Assert.Contains("newPassword", browser.Get("/Home/ChangePassword?sender=1").Text);
            // An empty new password is refused with 11.
            Assert.Equal(11, browser.Json<ErrorResultView>(browser.Post("/Home/SetPassword", new { newPassword = "" }, true)).Code);
            Assert.Equal(0, browser.Json<ErrorResultView>(browser.Post("/Home/SetPassword", new { newPassword = "Neu-Geheim1" }, true)).Code);

            var next = new Browser();
            // The old password no longer signs in.
            Assert.Contains(Home.PasswordWrong, next.SignIn("admin", "admin").Text);
            next.Get("/");
            // The redirect follows the return URL instead of the change page seen at the first
            // sign-in.
            Assert.Equal("/Home/About", next.Post("/Home/Login?ReturnUrl=%2FHome%2FAbout", new { Username = "admin", Password = "Neu-Geheim1" }).Location);
        }

        [Fact]
        public void WindowsPasswordIsCheckedByTheDirectory()
        {
            var browser = new Browser();
            browser.Get("/");
            // LoginMode 2 makes the name-first step ask for the directory password;
            // PasswordReseted=0 keeps the change page out of the flow.
            app.Execute("UPDATE tblSETTINGS SET IntValue = 2 WHERE Key = 'LoginMode'");
            app.Execute("UPDATE tblUSER SET DomainUserName = 'mmeier', PasswordReseted = 0 WHERE UserName = 'admin'");

            Assert.Contains("/Home/CheckLoginLDAPPassword", browser.Post("/Home/CheckLoginByUsername", new { Username = "mmeier" }).Text);
            Assert.Contains(Home.PasswordWrong, browser.Post("/Home/CheckLoginLDAPPassword", new { Username = "mmeier", Password = "falsch" }).Text);
            Assert.False(browser.SignedIn);
            // The directory's password signs in and redirects to the homepage.
            Assert.Equal("/Home/Homepage", browser.Post("/Home/CheckLoginLDAPPassword", new { Username = "mmeier", Password = LdapServer.UserPassword }).Location);
            Assert.True(browser.SignedIn);

            // A required second factor follows the directory password.
            string secret = Base32.Random(20);
            app.Execute("INSERT INTO tblUSER_TOTP (refUser, Secret, Required) SELECT Id, @p0, 1 FROM tblUSER WHERE UserName = 'admin'", secret);
            var second = new Browser();
            second.Get("/");
            Assert.Contains("/Home/CheckLoginLDAPPassword", second.Post("/Home/CheckLoginByUsername", new { Username = "mmeier" }).Text);
            // After the directory password a required second factor is asked for before sign-in.
            Assert.Contains("/Home/CheckLoginTOTP", second.Post("/Home/CheckLoginLDAPPassword", new { Username = "mmeier", Password = LdapServer.UserPassword }).Text);
            Assert.False(second.SignedIn);
            Assert.Equal(302, second.Post("/Home/CheckLoginTOTP", new { Username = "mmeier", Token = new Totp(secret).At(DateTime.UtcNow) }).Status);
            Assert.True(second.SignedIn);
        }

        [Fact]
        public void EntraSignInGoesToItsServiceAndAcceptsOnlyItsKey()
        {
            var browser = new Browser();
            browser.Get("/");
            app.Execute("UPDATE tblSETTINGS SET IntValue = 3 WHERE Key = 'LoginMode'");
            app.Execute("UPDATE tblUSER SET EntraUserName = 'admin@firma.example', PasswordReseted = 0 WHERE UserName = 'admin'");
            // With LoginMode 3 the name-first step points the browser at the external sign-in
            // service with a return address.
            Assert.Contains("http://127.0.0.1:4449?ReturnUrl=Timerecording", browser.Post("/Home/CheckLoginByUsername", new { Username = "admin@firma.example" }).Text);

            // The sign-in service leaves a one-time secret and its moment in the user's settings,
            // and sends the browser back with the key made from them.
            string secret = Base32.Random(20);
            var moment = DateTime.UtcNow;
            app.Execute("INSERT INTO tblUSERSETTINGS (refPerson, Key, StringValue, TimestampValue) VALUES (2, 'SecretWinAuth', @p0, @p1)", secret, moment.ToString("yyyy-MM-dd HH:mm:ss"));
            // The key is the 6-digit SHA-256 code with a one-second step at the stored moment cut
            // to whole seconds, matching the seconds-only text written to the table.
            string key = new Totp(secret, "timeCard", 1, Digest.Sha256, 6).At(new DateTime(moment.Year, moment.Month, moment.Day, moment.Hour, moment.Minute, moment.Second));
            // Any key other than the right one will do; this picks one of two fixed values that
            // differs from it.
            string wrongKey = key == "123456" ? "654321" : "123456";
            Assert.Contains("Windows oder Entra ID Authentifizierung ist fehlgeschlagen", browser.Get("/Home/LoginFromWinAuth?key=" + wrongKey + "&username=admin@firma.example&loginMode=3").Text);
            Assert.False(browser.SignedIn);
            // Leading zeros are stripped, e.g. 012345 is sent as 12345, and the key is still
            // accepted.
            Assert.Equal(302, browser.Get("/Home/LoginFromWinAuth?key=" + key.TrimStart('0') + "&username=admin@firma.example&loginMode=3").Status);
            Assert.True(browser.SignedIn);
        }
    }
}
