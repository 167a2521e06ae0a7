/*
 * Starts a throwaway LDAP directory for the tests in a fresh temp folder. Two free loopback ports
 * are chosen first, then openssl makes a self-signed certificate, which cert-sync adds to a store
 * under that folder. Next come a slapd config and an LDIF file, which slapadd loads before slapd
 * starts on both ports. The order matters: the certificate, key, config and data must all exist
 * before slapd reads them. When the app domain unloads, slapd is killed and the folder is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    /// <summary>
    /// A directory (OpenLDAP's slapd from Debian) on 127.0.0.1 with one person, mmeier, for the
    /// Windows password sign-in, over LDAP (Port) and over TLS (SecurePort, with a certificate of
    /// its own that the tests' process trusts through a Mono certificate store of its own). It
    /// stops when the tests end.
    /// </summary>
    internal sealed class LdapServer
    {
        /// <summary>
        /// Written as-is into the person's userPassword attribute, so a bind with the person's DN
        /// and this value succeeds.
        /// </summary>
        public const string UserPassword = "Domain-Pass1";

        public int Port { get; }

        public int SecurePort { get; }

        public LdapServer()
        {
            // The "N" format gives 32 hex digits with no dashes, so each instance gets its own
            // folder, database and certificate.
            string folder = Path.Combine(Path.GetTempPath(), "timecard-ldap-" + Guid.NewGuid().ToString("N"));
            // The database folder must exist before slapadd runs, because the config's directory
            // line points at it.
            Directory.CreateDirectory(Path.Combine(folder, "db"));
            // Each call asks the OS for a loopback port that is free at that moment; slapd binds
            // to it later.
            Port = FreePort();
            SecurePort = FreePort();
            string certificate = Path.Combine(folder, "cert.pem"), key = Path.Combine(folder, "key.pem");
            Run("/usr/bin/openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout {key} -out {certificate}");
            // This sets the variable for the whole process, and it is set before cert-sync so the
            // child inherits it and writes its user store under the temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            Run("/usr/bin/cert-sync", "--quiet --user " + certificate);

            // The three schema includes supply the objectClasses used in the LDIF, up to
            // inetOrgPerson; back_mdb is loaded as a module for the single mdb database.
            string config = Path.Combine(folder, "slapd.conf");
            File.WriteAllText(config, string.Join("\n",
                "include /etc/ldap/schema/core.schema",
                "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema",
                "modulepath /usr/lib/ldap",
                "moduleload back_mdb",
                "TLSCertificateFile " + certificate,
                "TLSCertificateKeyFile " + key,
                "database mdb",
                "suffix \"dc=firma,dc=example\"",
                "directory " + Path.Combine(folder, "db"), ""));
            string data = Path.Combine(folder, "data.ldif");
            // Each empty string ends an entry, and parents come before children because slapadd
            // adds the entries in file order.
            File.WriteAllText(data, string.Join("\n",
                "dn: dc=firma,dc=example", "objectClass: dcObject", "objectClass: organization", "o: Firma", "dc: firma", "",
                "dn: ou=people,dc=firma,dc=example", "objectClass: organizationalUnit", "ou: people", "",
                "dn: uid=mmeier,ou=people,dc=firma,dc=example", "objectClass: inetOrgPerson", "uid: mmeier", "cn: Maria Meier", "sn: Meier",
                "userPassword: " + UserPassword, ""));
            // The data is loaded offline, before slapd starts, so the server opens an already
            // filled database.
            Run("/usr/sbin/slapadd", $"-f {config} -l {data}");
            // -d 0 keeps slapd in the foreground, so this handle is the server itself and Kill
            // stops it; -h binds plain LDAP and LDAPS to their own ports.
            var server = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", $"-d 0 -f {config} -h \"ldap://127.0.0.1:{Port}/ ldaps://127.0.0.1:{SecurePort}/\"") { UseShellExecute = false });
            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
            {
                // Errors are swallowed so that a server that already exited, or a folder that
                // cannot be deleted, does not disturb the unload.
                try { server.Kill(); Directory.Delete(folder, true); } catch (Exception) { }
            };
            // Polls the plain port up to 50 times, 100 ms apart (about five seconds), and returns
            // at the first successful connect; after the last failure the constructor returns
            // anyway.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a port; the listener is stopped at once so another
        /// process can bind that number.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Run(string program, string arguments)
        {
            // Runs the tool without a shell, with stderr redirected away from the console, and
            // waits for it to exit without looking at its exit code.
            Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
        }
    }
}
