using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// A browser of the web application: it keeps the cookies the application sets.
    /// </summary>
    internal sealed class Browser
    {
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>();
        private readonly string userAgent;

        /// <param name="userAgent">A desktop browser unless given; the app names itself "timeCard 10".</param>
        public Browser(string userAgent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36")
        {
            this.userAgent = userAgent;
        }

        public Response Get(string url, bool ajax = false) => Send("GET", url, null, ajax);

        public Response Post(string url, object form, bool ajax = false) => Post(url, Fields(form), ajax);

        private static IEnumerable<KeyValuePair<string, string>> Fields(object form)
        {
            return form.GetType().GetProperties().Select(p => new KeyValuePair<string, string>(p.Name, p.GetValue(form)?.ToString()));
        }

        /// <summary>
        /// Posts form fields whose names are no C# names ("TimeRecording.WorkingProfileId", "Groups[0]").
        /// </summary>
        public Response Post(string url, IEnumerable<KeyValuePair<string, string>> form, bool ajax = false)
        {
            string body = string.Join("&", form.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value ?? string.Empty)));
            return Send("POST", url, body, ajax);
        }

        /// <summary>
        /// Posts form fields as the page's script does, with the anti-forgery token the page holds.
        /// </summary>
        public Response PostFromPage(string page, string url, object form)
        {
            string token = Regex.Match(Get(page).Body, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;
            return Post(url, Fields(form).Concat(new[] { new KeyValuePair<string, string>("__RequestVerificationToken", token) }), true);
        }

        /// <summary>
        /// Posts form fields and one text file as multipart/form-data, as a file upload form does.
        /// </summary>
        public Response Upload(string url, IEnumerable<KeyValuePair<string, string>> form, string fileField, string fileName, string content, bool ajax = false)
        {
            string body = string.Concat(form.Select(p => "--b\r\nContent-Disposition: form-data; name=\"" + p.Key + "\"\r\n\r\n" + p.Value + "\r\n"))
                + "--b\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: text/plain\r\n\r\n" + content + "\r\n--b--\r\n";
            return Send("POST", url, body, ajax, "multipart/form-data; boundary=b");
        }

        /// <summary>
        /// Posts a value as JSON, as a page's script does.
        /// </summary>
        public Response PostJson(string url, object value)
        {
            return Send("POST", url, Newtonsoft.Json.JsonConvert.SerializeObject(value), true, "application/json");
        }

        /// <summary>
        /// Posts one binary file as multipart/form-data, as a file upload form does.
        /// </summary>
        public Response Upload(string url, string fileField, string fileName, byte[] content)
        {
            byte[] head = System.Text.Encoding.UTF8.GetBytes("--b\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = System.Text.Encoding.UTF8.GetBytes("\r\n--b--\r\n");
            return Send("POST", url, head.Concat(content).Concat(tail).ToArray(), false, "multipart/form-data; boundary=b");
        }

        private Response Send(string method, string url, string body, bool ajax, string contentType = null)
        {
            return Send(method, url, System.Text.Encoding.UTF8.GetBytes(body ?? string.Empty), ajax, contentType);
        }

        private Response Send(string method, string url, byte[] body, bool ajax, string contentType)
        {
            var response = WebApplication.Instance.Send(method, url, body, string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value)), ajax, userAgent, contentType);
            foreach (string cookie in response.SetCookies.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string pair = cookie.Split(';')[0];
                string name = pair.Substring(0, pair.IndexOf('='));
                string value = pair.Substring(pair.IndexOf('=') + 1);
                if (string.IsNullOrEmpty(value))
                    cookies.Remove(name);
                else
                    cookies[name] = value;
            }
            return response;
        }

        public bool SignedIn => cookies.Keys.Any(k => k.Contains("AUTH"));

        /// <summary>
        /// Signs in with the form of the sign-in page.
        /// </summary>
        public Response SignIn(string user, string password)
        {
            Get("/");
            return Post("/Home/Login", new { Username = user, Password = password });
        }

        public T Json<T>(Response response) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(response.Body);
    }
}
