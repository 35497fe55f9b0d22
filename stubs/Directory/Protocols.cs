// Stand-in for System.DirectoryServices.Protocols (Mono's throws NotImplementedException from
// LdapConnection.Bind): a bind over Mono's Novell.Directory.Ldap, with only the members that
// BackEndTemplate calls. A refused bind or an unreachable server throws LdapException.
using System.Net;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1,
        Negotiate = 2
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Server = server;
            PortNumber = portNumber;
        }

        public string Server { get; private set; }
        public int PortNumber { get; private set; }
    }

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }
    }

    public class LdapException : Exception
    {
        public LdapException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _identifier;
        private readonly NetworkCredential _credential;

        public LdapConnection(LdapDirectoryIdentifier identifier) : this(identifier, null, AuthType.Anonymous)
        {
        }

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            _identifier = identifier;
            _credential = credential;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        /// <summary>
        /// The connection is left for the server to close: under Mono, Novell's Disconnect can
        /// kill the process from its reader thread.
        /// </summary>
        public void Bind()
        {
            var connection = new Novell.Directory.Ldap.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
            try
            {
                connection.Connect(_identifier.Server, _identifier.PortNumber);
                connection.Bind(3, _credential?.UserName ?? "", _credential?.Password ?? "");
            }
            catch (Novell.Directory.Ldap.LdapException e)
            {
                throw new LdapException(e.ResultCode, e.Message);
            }
        }

        public void Dispose()
        {
        }
    }
}
