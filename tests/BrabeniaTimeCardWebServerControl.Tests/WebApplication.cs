/*
 * Hosts a copy of the built web application in an ASP.NET application domain of its own and lets
 * tests send it requests and reach its SQLite databases. WebApplication lives in the tests' domain
 * and holds a remoting proxy to a RequestHost created inside the application's domain. Each
 * request becomes a SimpleWorkerRequest subclass that HttpRuntime processes. The request records
 * the status, the Location and Set-Cookie headers and the body, and Process waits until the
 * request has ended before returning them as four strings, which WebApplication turns into a
 * Response. SQL runs in the application's domain too, on TIMECARD.db and eAU.db in the data
 * folder, using the application's own connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// The built web application, hosted by ASP.NET in an application domain of its own as the
    /// Mono server hosts it, in a copy with its own data folder. Requests run through the whole
    /// pipeline: Global.asax, session, sign-in cookie, filters, controllers and Razor views.
    /// </summary>
    internal sealed class WebApplication
    {
        /// <summary>
        /// Built once per test process, so the application is copied and hosted a single time and
        /// tests share it.
        /// </summary>
        public static readonly WebApplication Instance = new WebApplication();

        private readonly string root;

        /// <summary>
        /// Replaced by Restarted; an earlier host is left standing, idle.
        /// </summary>
        private RequestHost host;

        public string DataFolder { get; }

        /// <summary>
        /// Its Port replaces 389 in the copied Web.config.
        /// </summary>
        public LdapServer Ldap { get; } = new LdapServer();

        private WebApplication()
        {
            // The web project folder, three levels up from the test output folder.
            string project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../BrabeniaTimeCardWebServerControl"));
            // A new temp folder for each run: "N" gives 32 hex digits with no hyphens.
            string folder = Path.Combine(Path.GetTempPath(), "timecard-tests-" + Guid.NewGuid().ToString("N"));
            // The data folder lies beside the application's folder, as .run/data beside the web project.
            root = Path.Combine(folder, "app");
            Copy(Path.Combine(project, "bin"), Path.Combine(root, "bin"));
            Copy(Path.Combine(project, "Views"), Path.Combine(root, "Views"));
            Copy(Path.Combine(project, "Content"), Path.Combine(root, "Content"));
            File.Copy(Path.Combine(project, "Global.asax"), Path.Combine(root, "Global.asax"));
            // ApplicationHost creates RequestHost in the new domain, which loads it from the
            // application's bin folder, so the test assembly must be copied there.
            File.Copy(typeof(RequestHost).Assembly.Location, Path.Combine(root, "bin", Path.GetFileName(typeof(RequestHost).Assembly.Location)));
            DataFolder = Path.Combine(folder, "data");
            // Data paths in the copied Web.config are rewritten from "~/../.run/" to "~/../", and
            // the LDAP address is pointed at the local server's port.
            File.WriteAllText(Path.Combine(root, "Web.config"), File.ReadAllText(Path.Combine(project, "Web.config"))
                .Replace("value=\"~/../.run/", "value=\"~/../")
                .Replace("LDAP://127.0.0.1:389/", "LDAP://127.0.0.1:" + Ldap.Port + "/"));
            // Under Mono, ASP.NET unloads the application on its own when its Web.config changes, and unloading
            // an application's domain now and then crashes or hangs Mono: without file watchers no domain is
            // unloaded, and Restarted hosts the application anew beside the old, idle one.
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            host = Host();
            // Removes the copy when the tests' domain unloads. An IOException, for example from a
            // file still open, is ignored and leaves the folder behind.
            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            };
        }

        /// <summary>
        /// Copies a tree file by file. Each file's path past from and its separator is kept, so
        /// from/x/a.dll goes to to/x/a.dll. File.Copy throws if the target exists, which the fresh
        /// folder avoids.
        /// </summary>
        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>
        /// Restarts the application after a change of its Web.config, as ASP.NET does: hosts it anew, so it reads that Web.config.
        /// </summary>
        public void Restarted()
        {
            host = Host();
        }

        /// <summary>
        /// Virtual path "/" is mapped to the copied application folder.
        /// </summary>
        private RequestHost Host() => (RequestHost)ApplicationHost.CreateApplicationHost(typeof(RequestHost), "/", root);

        /// <summary>
        /// Starts again from a new installation's database.
        /// </summary>
        public void NewInstallation()
        {
            // Runs inside the application's domain, where its SQLite connections are pooled.
            host.DeleteData(DataFolder);
        }

        /// <summary>
        /// Changes the application's database directly, to set up what a test needs.
        /// </summary>
        public void Execute(string sql, params object[] values)
        {
            // Values are bound by position as @p0, @p1 and so on.
            host.Execute(Path.Combine(DataFolder, "TIMECARD.db"), sql, values);
        }

        /// <summary>
        /// Reads the application's database directly: each row's values joined by "|".
        /// </summary>
        public string[] Rows(string sql, params object[] values)
        {
            return host.Query(Path.Combine(DataFolder, "TIMECARD.db"), sql, values);
        }

        /// <summary>
        /// Changes and reads the eAU database (eAU.db beside the application's database) directly.
        /// </summary>
        public void ExecuteEAU(string sql, params object[] values) => host.Execute(Path.Combine(DataFolder, "eAU.db"), sql, values);

        public string[] RowsEAU(string sql, params object[] values) => host.Query(Path.Combine(DataFolder, "eAU.db"), sql, values);

        /// <summary>
        /// Gives a rights profile the operations on a function, as the user profile page stores them.
        /// </summary>
        public void Grant(int userProfile, Brabenia.TimeCard.WebServer.Security.Function function, Brabenia.TimeCard.WebServer.Security.Operation operations)
        {
            // The flags are split into the four columns. Read alone, for example, stores CanSelect
            // true and the other three false.
            Execute("INSERT INTO ltblUSERPROFILE_FUNCTION (refUserProfile, refFunction, CanSelect, CanInsert, CanUpdate, CanDelete) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                userProfile, (int)function, operations.HasFlag(Brabenia.TimeCard.WebServer.Security.Operation.READ), operations.HasFlag(Brabenia.TimeCard.WebServer.Security.Operation.CREATE),
                operations.HasFlag(Brabenia.TimeCard.WebServer.Security.Operation.UPDATE), operations.HasFlag(Brabenia.TimeCard.WebServer.Security.Operation.DELETE));
        }

        /// <summary>
        /// What the SignalR hubs have sent to the browsers so far ("method: arguments").
        /// </summary>
        public string[] HubMessages() => host.HubMessages();

        public Response Send(string method, string pathAndQuery, string body, string cookies, bool ajax, string userAgent, string contentType = null)
        {
            // A null body is sent as zero bytes.
            return Send(method, pathAndQuery, Encoding.UTF8.GetBytes(body ?? string.Empty), cookies, ajax, userAgent, contentType);
        }

        /// <summary>
        /// Sends a request whose body is bytes (an uploaded binary file).
        /// </summary>
        public Response Send(string method, string pathAndQuery, byte[] body, string cookies, bool ajax, string userAgent, string contentType)
        {
            string[] answer = host.Process(method, pathAndQuery, body, cookies, ajax, userAgent, contentType);
            // The host's answer holds the status, the Location, the Set-Cookie values joined by
            // line breaks, and the body, in that order.
            return new Response(int.Parse(answer[0]), answer[1], answer[2], answer[3]);
        }
    }

    /// <summary>
    /// The answer of one request; Location is null when the application did not redirect.
    /// </summary>
    internal sealed class Response
    {
        public Response(int status, string location, string setCookies, string body)
        {
            Status = status;
            Location = location;
            SetCookies = setCookies;
            Body = body;
        }

        public int Status { get; }
        public string Location { get; }
        public string SetCookies { get; }
        public string Body { get; }

        /// <summary>
        /// The body as text, with HTML character references decoded.
        /// </summary>
        public string Text => HttpUtility.HtmlDecode(Body);
    }

    /// <summary>
    /// Runs inside the web application's domain and hands it requests.
    /// </summary>
    public sealed class RequestHost : MarshalByRefObject
    {
        /// <summary>
        /// A null lease never expires, so the tests' proxy stays usable however long the run lasts.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public RequestHost()
        {
            // Runs in the application's domain, so it registers the recorder with that domain's
            // SignalR pipeline; every host made by Restarted registers it in its own domain.
            Microsoft.AspNet.SignalR.GlobalHost.HubPipeline.AddModule(HubRecorder.Instance);
        }

        /// <summary>
        /// A copy of the messages recorded so far.
        /// </summary>
        public string[] HubMessages() => HubRecorder.Instance.Sent.ToArray();

        public string[] Process(string method, string pathAndQuery, byte[] body, string cookies, bool ajax, string userAgent, string contentType)
        {
            var request = new Request(method, pathAndQuery, body, cookies, ajax, userAgent, contentType);
            // ProcessRequest can finish the request on another thread, so Process waits for
            // EndOfRequest with no time limit before reading the results.
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return new[] { request.Status.ToString(), request.Location, string.Join("\n", request.SetCookies), Encoding.UTF8.GetString(request.Output.ToArray()) };
        }

        /// <summary>
        /// Opens a connection of its own for each call and disposes it at the end.
        /// </summary>
        public void Execute(string databaseFile, string sql, object[] values)
        {
            using (var connection = new System.Data.SQLite.SQLiteConnection(CommonDBMgr.SQLiteDatabase.ConnectionString(databaseFile)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    command.ExecuteNonQuery();
                }
            }
        }

        public string[] Query(string databaseFile, string sql, object[] values)
        {
            var rows = new List<string>();
            using (var connection = new System.Data.SQLite.SQLiteConnection(CommonDBMgr.SQLiteDatabase.ConnectionString(databaseFile)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                }
            }
            return rows.ToArray();
        }

        public void DeleteData(string folder)
        {
            // Closing the pooled connections and running finalizers releases any file handles
            // still held, so that the folder can be deleted.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // On the first run there is no data folder yet.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Feeds ASP.NET one request from memory and captures what it writes back.
        /// </summary>
        private sealed class Request : SimpleWorkerRequest
        {
            private readonly string method;
            private readonly string path;
            private readonly string rawUrl;
            private readonly byte[] body;
            /// <summary>
            /// Header names are looked up ignoring case, as HTTP treats them.
            /// </summary>
            private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);
            public readonly MemoryStream Output = new MemoryStream();
            public readonly List<string> SetCookies = new List<string>();
            /// <summary>
            /// Stays 200 if the application never sets a status.
            /// </summary>
            public int Status = 200;
            public string Location;

            public Request(string method, string pathAndQuery, byte[] body, string cookies, bool ajax, string userAgent, string contentType)
                : base(pathAndQuery.Split('?')[0].TrimStart('/'), pathAndQuery.Contains("?") ? pathAndQuery.Substring(pathAndQuery.IndexOf('?') + 1) : string.Empty, new StringWriter())
            {
                this.method = method;
                path = pathAndQuery.Split('?')[0];
                rawUrl = pathAndQuery;
                this.body = body;
                headers["Host"] = "127.0.0.1";
                headers["User-Agent"] = userAgent;
                if (!string.IsNullOrEmpty(cookies))
                    headers["Cookie"] = cookies;
                if (ajax)
                    headers["X-Requested-With"] = "XMLHttpRequest";
                // Only POST carries a body, a form by default, with its length in bytes.
                if (method == "POST")
                {
                    headers["Content-Type"] = contentType ?? "application/x-www-form-urlencoded";
                    headers["Content-Length"] = body.Length.ToString();
                }
            }

            public override string GetHttpVerbName() => method;
            public override string GetUriPath() => path;
            public override string GetFilePath() => path;
            public override string GetPathInfo() => string.Empty;
            public override string GetRawUrl() => rawUrl;
            public override string GetRemoteAddress() => "127.0.0.1";
            public override string GetLocalAddress() => "127.0.0.1";
            public override byte[] GetPreloadedEntityBody() => body;
            /// <summary>
            /// The whole body is handed over up front, so the runtime does not read it in pieces.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;

            public override string GetKnownRequestHeader(int index)
            {
                // The runtime asks by index, which is turned into the header name to look up.
                return headers.TryGetValue(GetKnownRequestHeaderName(index), out string value) ? value : null;
            }

            public override string GetUnknownRequestHeader(string name)
            {
                return headers.TryGetValue(name, out string value) ? value : null;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                // Passes on the headers the runtime has no index for, such as X-Requested-With.
                return headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }

            public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;

            /// <summary>
            /// Known and unknown response headers go through one filter, which keeps only Location
            /// and Set-Cookie.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value) => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    Location = value;
                else if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                    SetCookies.Add(value);
            }

            public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                byte[] data = File.ReadAllBytes(filename);
                // A negative length means the rest of the file after offset: with 100 bytes and
                // offset 10, that is 90 bytes.
                Output.Write(data, (int)offset, length < 0 ? data.Length - (int)offset : (int)length);
            }

            public override void EndOfRequest()
            {
                // Releases the Process call waiting for this request.
                Done.Set();
            }
        }
    }
}
