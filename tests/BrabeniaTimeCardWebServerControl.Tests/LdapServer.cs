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
    /// Windows password sign-in. It stops when the tests end.
    /// </summary>
    internal sealed class LdapServer
    {
        public const string UserPassword = "Domain-Pass1";

        public int Port { get; }

        public LdapServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "timecard-ldap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "db"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string config = Path.Combine(folder, "slapd.conf");
            File.WriteAllText(config, string.Join("\n",
                "include /etc/ldap/schema/core.schema",
                "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema",
                "modulepath /usr/lib/ldap",
                "moduleload back_mdb",
                "database mdb",
                "suffix \"dc=firma,dc=example\"",
                "directory " + Path.Combine(folder, "db"), ""));
            string data = Path.Combine(folder, "data.ldif");
            File.WriteAllText(data, string.Join("\n",
                "dn: dc=firma,dc=example", "objectClass: dcObject", "objectClass: organization", "o: Firma", "dc: firma", "",
                "dn: ou=people,dc=firma,dc=example", "objectClass: organizationalUnit", "ou: people", "",
                "dn: uid=mmeier,ou=people,dc=firma,dc=example", "objectClass: inetOrgPerson", "uid: mmeier", "cn: Maria Meier", "sn: Meier",
                "userPassword: " + UserPassword, ""));
            Process.Start(new ProcessStartInfo("/usr/sbin/slapadd", $"-f {config} -l {data}") { UseShellExecute = false }).WaitForExit();
            var server = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", $"-d 0 -f {config} -h ldap://127.0.0.1:{Port}/") { UseShellExecute = false });
            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
            {
                try { server.Kill(); Directory.Delete(folder, true); } catch (Exception) { }
            };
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
    }
}
