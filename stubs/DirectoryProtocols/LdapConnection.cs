// Stand-in for System.DirectoryServices.Protocols, which Mono leaves unimplemented (its
// LdapConnection throws NotImplementedException). Only what the program calls: a connection to
// one server that signs in (Bind) with LDAP version 3, over TLS when SessionOptions.
// SecureSocketLayer is set (the server's certificate is checked as for any TLS connection).
// Windows signs in with AuthType.Negotiate through Kerberos or NTLM, which a directory such as
// OpenLDAP does not offer: this stand-in signs in with a simple bind of the credential's user name
// (the directory's name of the account) and password, or anonymously without a user name.
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1,
        Negotiate = 2,
        Ntlm = 3,
        Digest = 4,
        Sicily = 5,
        Dpa = 6,
        Msn = 7,
        External = 8,
        Kerberos = 9,
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Servers = new[] { server };
            PortNumber = portNumber;
        }

        public string[] Servers { get; }

        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }

        public int ProtocolVersion { get; set; } = 3;
    }

    public class LdapException : Exception
    {
        public LdapException(int errorCode, string message, string serverErrorMessage = null) : base(message)
        {
            ErrorCode = errorCode;
            ServerErrorMessage = serverErrorMessage;
        }

        public int ErrorCode { get; }

        public string ServerErrorMessage { get; }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier identifier;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            this.identifier = identifier;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        public NetworkCredential Credential { private get; set; }

        public AuthType AuthType { get; set; } = AuthType.Negotiate;

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        public void Bind()
        {
            string server = identifier.Servers[0];
            TcpClient client;
            try
            {
                client = new TcpClient();
                if (!client.ConnectAsync(server, identifier.PortNumber).Wait(Timeout))
                    throw new SocketException((int)SocketError.TimedOut);
            }
            catch (Exception e) when (e is SocketException || e is AggregateException)
            {
                throw new LdapException(81, "The LDAP server is unavailable.");
            }

            // The socket is closed when Bind returns, so no session stays open for later requests,
            // whereas the real LdapConnection keeps its connection bound after Bind for the
            // operations that follow.
            using (client)
            {
                client.ReceiveTimeout = client.SendTimeout = (int)Timeout.TotalMilliseconds;
                Stream stream = client.GetStream();
                if (SessionOptions.SecureSocketLayer)
                {
                    var tls = new SslStream(stream);
                    try
                    {
                        tls.AuthenticateAsClient(server);
                    }
                    catch (Exception e) when (e is IOException || e is Security.Authentication.AuthenticationException)
                    {
                        throw new LdapException(81, "The LDAP server is unavailable.", e.Message);
                    }
                    stream = tls;
                }

                string user = AuthType == AuthType.Anonymous ? string.Empty : Credential?.UserName ?? string.Empty;
                string password = user.Length == 0 ? string.Empty : Credential.Password ?? string.Empty;
                byte[] request = Element(0x30, Concat(Element(0x02, new byte[] { 1 }),
                    Element(0x60, Concat(Element(0x02, new[] { (byte)SessionOptions.ProtocolVersion }), Element(0x04, Encoding.UTF8.GetBytes(user)), Element(0x80, Encoding.UTF8.GetBytes(password))))));
                stream.Write(request, 0, request.Length);

                // LDAPMessage { messageID, bindResponse [APPLICATION 1] { resultCode, matchedDN, diagnosticMessage } }
                var reader = new BinaryReader(stream);
                byte[] message = Read(reader, out _);
                var content = new MemoryStream(message);
                var fields = new BinaryReader(content);
                Read(fields, out _);
                byte[] response = Read(fields, out byte operation);
                if (operation != 0x61)
                    throw new LdapException(82, "A local error occurred.");
                var result = new BinaryReader(new MemoryStream(response));
                int code = Read(result, out _)[0];
                Read(result, out _);
                string diagnostic = Encoding.UTF8.GetString(Read(result, out _));
                if (code == 49)
                    throw new LdapException(code, "The supplied credential is invalid.", diagnostic);
                if (code != 0)
                    throw new LdapException(code, "The LDAP server returned an error: " + code + " " + diagnostic, diagnostic);
            }
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (byte[] part in parts)
                all.Write(part, 0, part.Length);
            return all.ToArray();
        }

        private static byte[] Element(byte tag, byte[] content)
        {
            byte[] length = content.Length < 0x80 ? new[] { (byte)content.Length }
                : new byte[] { 0x84, (byte)(content.Length >> 24), (byte)(content.Length >> 16), (byte)(content.Length >> 8), (byte)content.Length };
            return Concat(new[] { tag }, length, content);
        }

        private static byte[] Read(BinaryReader reader, out byte tag)
        {
            tag = reader.ReadByte();
            int length = reader.ReadByte();
            if (length >= 0x80)
            {
                int bytes = length & 0x7F;
                length = 0;
                for (int i = 0; i < bytes; i++)
                    length = (length << 8) | reader.ReadByte();
            }
            return reader.ReadBytes(length);
        }

        /// <summary>
        /// Does nothing in this stub because Bind leaves no connection open; the real class
        /// releases its connection handle here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
