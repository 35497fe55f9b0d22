// Stand-in for System.DirectoryServices.AccountManagement (Mono has none) over Mono's
// Novell.Directory.Ldap, with only the members that BackEndTemplate calls. The directory server
// of every context is the DirectoryServer setting (host:port); searches and writes bind with the
// DirectoryUser and DirectoryPassword settings. A context's container is its search base. Users
// are inetOrgPerson entries: SamAccountName is uid, Name is cn, UserPrincipalName is the uid at
// the domain of the container's DC= parts, DistinguishedName is the entry's DN. Groups are
// groupOfNames entries whose member values are DNs.
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        /// <summary>
        /// The real enum also has Sid and Guid. Without them, the FindByIdentity that takes no type
        /// tries only these four, in this order.
        /// </summary>
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3
    }

    public class NoMatchingPrincipalException : Exception
    {
        public NoMatchingPrincipalException(string message) : base(message)
        {
        }
    }

    public class MultipleMatchesException : Exception
    {
        public MultipleMatchesException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string _userName;
        private readonly string _password;

        public PrincipalContext(ContextType contextType, string name, string container)
            : this(contextType, name, container, ConfigurationManager.AppSettings["DirectoryUser"], ConfigurationManager.AppSettings["DirectoryPassword"])
        {
        }

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
            : this(contextType, name, null, userName, password)
        {
        }

        /// <summary>
        /// contextType and name are ignored here, and the server always comes from the
        /// DirectoryServer setting. The real PrincipalContext connects to the machine, domain or
        /// server that name gives.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            Container = container ?? "";
            _userName = userName;
            _password = password;
        }

        public string Container { get; private set; }

        public string ConnectedServer { get { return ConfigurationManager.AppSettings["DirectoryServer"]; } }

        /// <summary>
        /// The container's DC= parts: the root of the directory.
        /// </summary>
        internal string Root
        {
            get { return string.Join(",", Container.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))); }
        }

        internal string Domain
        {
            get { return string.Join(".", Root.Split(',').Select(p => p.Substring(3))); }
        }

        public bool ValidateCredentials(string userName, string password)
        {
            var user = UserPrincipal.FindByIdentity(this, userName);
            if (user == null || string.IsNullOrEmpty(password))
                return false;
            try
            {
                return Use(user.DistinguishedName, password, connection => true);
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                return false;
            }
        }

        private static readonly object Gate = new object();
        private static LdapConnection _connection;

        /// <summary>
        /// Binds the process's one directory connection with the credentials and runs the work on
        /// it. The connection stays open: under Mono, Novell's Disconnect can kill the process
        /// from its reader thread.
        /// </summary>
        internal T Use<T>(string dn, string password, Func<LdapConnection, T> work)
        {
            lock (Gate)
            {
                try
                {
                    if (_connection == null)
                        Open();
                    _connection.Bind(3, dn ?? "", password ?? "");
                }
                catch (LdapException e) when (e.ResultCode == LdapException.CONNECT_ERROR)
                {
                    // The server closed it: open a new one.
                    Open();
                    _connection.Bind(3, dn ?? "", password ?? "");
                }
                return work(_connection);
            }
        }

        private void Open()
        {
            var server = ConnectedServer.Split(':');
            _connection = new LdapConnection();
            _connection.Connect(server[0], int.Parse(server[1]));
        }

        internal List<LdapEntry> Search(string searchBase, int scope, string filter)
        {
            return Use(_userName, _password, connection =>
            {
                var results = connection.Search(searchBase, scope, filter, null, false);
                var entries = new List<LdapEntry>();
                while (results.hasMore())
                    entries.Add(results.next());
                return entries;
            });
        }

        internal LdapEntry FindOne(string searchBase, int scope, string filter)
        {
            List<LdapEntry> entries;
            try
            {
                entries = Search(searchBase, scope, filter);
            }
            catch (LdapException e) when (e.ResultCode == LdapException.NO_SUCH_OBJECT)
            {
                return null;
            }
            if (entries.Count > 1)
                throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            return entries.FirstOrDefault();
        }

        /// <summary>
        /// Escapes a value for an LDAP filter (RFC 4515).
        /// </summary>
        internal static string Escape(string value)
        {
            var escaped = new StringBuilder();
            foreach (var c in value)
                escaped.Append("\\*()\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString());
            return escaped.ToString();
        }

        /// <summary>
        /// Dispose does nothing here, unlike the real PrincipalContext, which releases its
        /// connection. The shared connection of Use stays open.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Principal
    {
        internal Principal(PrincipalContext context, LdapEntry entry)
        {
            Context = context;
            Entry = entry;
        }

        internal PrincipalContext Context { get; private set; }
        internal LdapEntry Entry { get; private set; }

        public string Name { get { return Attribute("cn"); } }

        public string DistinguishedName { get { return Entry.DN; } }

        public string UserPrincipalName
        {
            get { return Attribute("uid") == null ? null : Attribute("uid") + "@" + Context.Domain; }
        }

        internal string Attribute(string name)
        {
            return Entry.getAttribute(name)?.StringValue;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        internal PrincipalSearchResult(List<T> items)
        {
            _items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        /// <summary>
        /// enabled is ignored here, while the real constructor sets Enabled from it.
        /// </summary>
        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled)
            : base(context, new LdapEntry("uid=" + samAccountName + "," + context.Container, new LdapAttributeSet
            {
                new LdapAttribute("objectClass", "inetOrgPerson"),
                new LdapAttribute("uid", samAccountName),
                new LdapAttribute("cn", samAccountName),
                new LdapAttribute("sn", samAccountName),
                new LdapAttribute("userPassword", password)
            }))
        {
        }

        internal UserPrincipal(PrincipalContext context, LdapEntry entry) : base(context, entry)
        {
        }

        public string EmailAddress { get { return Attribute("mail"); } }
        public string GivenName { get { return Attribute("givenName"); } }
        public string Surname { get { return Attribute("sn"); } }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            foreach (IdentityType type in Enum.GetValues(typeof(IdentityType)))
            {
                var user = FindByIdentity(context, type, identityValue);
                if (user != null)
                    return user;
            }
            return null;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            const string person = "(objectClass=inetOrgPerson)";
            LdapEntry entry = null;
            switch (identityType)
            {
                case IdentityType.SamAccountName:
                    entry = context.FindOne(context.Container, LdapConnection.SCOPE_SUB, "(&" + person + "(uid=" + PrincipalContext.Escape(identityValue) + "))");
                    break;
                case IdentityType.Name:
                    entry = context.FindOne(context.Container, LdapConnection.SCOPE_SUB, "(&" + person + "(cn=" + PrincipalContext.Escape(identityValue) + "))");
                    break;
                case IdentityType.UserPrincipalName:
                    var at = identityValue.LastIndexOf('@');
                    if (at > 0 && string.Equals(identityValue.Substring(at + 1), context.Domain, StringComparison.OrdinalIgnoreCase))
                        entry = context.FindOne(context.Container, LdapConnection.SCOPE_SUB, "(&" + person + "(uid=" + PrincipalContext.Escape(identityValue.Substring(0, at)) + "))");
                    break;
                case IdentityType.DistinguishedName:
                    if (identityValue.Contains("="))
                        entry = context.FindOne(identityValue, LdapConnection.SCOPE_BASE, person);
                    break;
            }
            return entry == null ? null : new UserPrincipal(context, entry);
        }

        /// <summary>
        /// The groups that hold this user, directly or through other groups, anywhere in the directory.
        /// </summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            var groups = new List<Principal>();
            var members = new Queue<string>(new[] { DistinguishedName });
            while (members.Count > 0)
            {
                var filter = "(&(objectClass=groupOfNames)(member=" + PrincipalContext.Escape(members.Dequeue()) + "))";
                foreach (var entry in Context.Search(Context.Root, LdapConnection.SCOPE_SUB, filter))
                {
                    if (groups.Exists(g => string.Equals(g.DistinguishedName, entry.DN, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    groups.Add(new GroupPrincipal(Context, entry));
                    members.Enqueue(entry.DN);
                }
            }
            return new PrincipalSearchResult<Principal>(groups);
        }

        public bool IsMemberOf(GroupPrincipal group)
        {
            return group.MemberNames.Contains(DistinguishedName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the new user to the directory, bound with the credentials of the settings.
        /// </summary>
        public void Save()
        {
            // This always adds the entry. On a user found by FindByIdentity it tries to add an
            // entry that exists, where the real Save updates an existing principal.
            Context.Use(ConfigurationManager.AppSettings["DirectoryUser"], ConfigurationManager.AppSettings["DirectoryPassword"], connection =>
            {
                connection.Add(Entry);
                return true;
            });
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, LdapEntry entry) : base(context, entry)
        {
        }

        internal string[] MemberNames
        {
            get { return Entry.getAttribute("member")?.StringValueArray ?? new string[0]; }
        }

        public PrincipalSearchResult<Principal> Members
        {
            get
            {
                var members = new List<Principal>();
                foreach (var dn in MemberNames)
                {
                    var entry = Context.FindOne(dn, LdapConnection.SCOPE_BASE, "(objectClass=*)");
                    if (entry != null)
                        members.Add(entry.getAttribute("objectClass").StringValueArray.Contains("groupOfNames") ? (Principal)new GroupPrincipal(Context, entry) : new UserPrincipal(Context, entry));
                }
                return new PrincipalSearchResult<Principal>(members);
            }
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = context.FindOne(context.Container, LdapConnection.SCOPE_SUB, "(&(objectClass=groupOfNames)(cn=" + PrincipalContext.Escape(identityValue) + "))");
            return entry == null ? null : new GroupPrincipal(context, entry);
        }
    }
}
