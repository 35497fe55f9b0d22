/*
 * Wraps Active Directory access for login: testing an LDAP bind, validating credentials, resolving
 * a user's role from group membership, reading name and mail attributes, and creating accounts.
 * Which members are usable depends on the constructor: lookup, authentication and role methods
 * read _ADSettings, XXGetRole and AddUser read the path and organizational unit, and
 * TestConnection and XXIsAuthenticated need neither. Most lookups open a domain PrincipalContext
 * rooted at the configured user search base, add the domain suffix to the user name for
 * principal-name lookups, then search by the configured identity type. Failures are logged to file
 * and mostly returned as null or false.
 */
using System;
using System.Linq;
using System.Web;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.DirectoryServices;
using BackEndTemplate.Logger;
using BackEndTemplate.Models;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace BackEndTemplate.ApplicationServices
{
    public class LdapUserPrincipalManger
    {
        /// <summary>
        /// _ldapPath and _OU are set only by the two-string constructor and are read by XXGetRole
        /// and AddUser.
        /// </summary>
        private string _ldapPath;
        private string _OU;
        /// <summary>
        /// Set only by the ActiveDirectorySettings constructor, which must be the one used before
        /// calling IsAuthenticated, GetRole, GetAUser or the GetUser methods.
        /// </summary>
        ActiveDirectorySettings _ADSettings = null;
        public LdapUserPrincipalManger(string LdapPath, string OrganizationalUnit)
        {
            _ldapPath = LdapPath;
            _OU = OrganizationalUnit;
        }

        public LdapUserPrincipalManger(ActiveDirectorySettings ADSettings)
        {
            _ADSettings = ADSettings;
        }

        /// <summary>
        /// Leaves every field null; only members that take all their inputs as arguments, such as
        /// TestConnection, can be used.
        /// </summary>
        public LdapUserPrincipalManger() { }

        /// <summary>
        /// Runs the blocking bind on a thread-pool task. With either credential empty it binds
        /// anonymously; otherwise it uses Basic authentication. Bind throws LdapException on
        /// failure, which becomes false; other exception types escape through the returned task.
        /// </summary>
        public async Task<bool> TestConnection(string server, int port, string userName, string password,bool UseSSL)
        {
            return await Task.Run(()=> {
                try
                {
                    if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                    {
                        LogHelper.Log(LogTarget.File, "test connection without usere name and password");
                        using (LdapConnection con = new LdapConnection(new LdapDirectoryIdentifier(server, port)))
                        {
                            // Set before Bind so the bind itself runs over SSL when requested.
                            con.SessionOptions.SecureSocketLayer = UseSSL;
                            con.Bind();
                            return true;
                        }
                    }
                    else
                    {
                        LogHelper.Log(LogTarget.File, "test connection with user name and password");
                        // Basic authentication sends the name and password as a simple bind, so
                        // UseSSL decides whether they cross the network in clear text.
                        using (LdapConnection con = new LdapConnection(new LdapDirectoryIdentifier(server, port), new NetworkCredential(userName, password), AuthType.Basic))
                        {
                            con.SessionOptions.SecureSocketLayer = UseSSL;
                            con.Bind();
                            return true;
                        }
                    }
                }
                catch (LdapException ex)
                {
                    LogHelper.Log(LogTarget.File, "test LDAP connection faild ::" + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Looks a group up by name in the container GroupDnSearchBase on the current domain, logs
        /// its user members, and returns it, or null when not found. Only LdapException is caught;
        /// other directory errors reach the caller, which in GetRole is covered by its own catch.
        /// </summary>
        internal GroupPrincipal FindGroup(string GroupDnSearchBase, string groupName)
        {
            try
            {

                LogHelper.Log(LogTarget.File, "test GroupIsFound :GroupDnSearchBase:" + GroupDnSearchBase);
                LogHelper.Log(LogTarget.File, "test GroupIsFound :groupName:" + groupName);

                // The group keeps its context: a disposed one would fail the membership checks.
                var context = new PrincipalContext(ContextType.Domain, null, GroupDnSearchBase);
                GroupPrincipal Group = GroupPrincipal.FindByIdentity(context, groupName);
                if (Group == null)
                    return null;
                LogHelper.Log(LogTarget.File, "test GroupIsFound :groupName:" + Group.Name);
                // Enumerating Members queries the directory; only user principals are logged, so
                // nested groups and computers are skipped.
                foreach (Principal prin in Group.Members)
                {
                    if (prin is UserPrincipal)
                    {
                        LogHelper.Log(LogTarget.File, "user in group" + prin.Name);
                        LogHelper.Log(LogTarget.File, "user in group" + prin.UserPrincipalName);
                    }
                }
                return Group;

            }
            catch (LdapException lex)
            {
                LogHelper.Log(LogTarget.File, "test GroupIsFound faild ::" + lex.Message);
                return null;
            }
        }


        /// <summary>
        /// Logs every group under the search base, sorted by name, with the groups it belongs to
        /// and its direct members; output goes only to the log.
        /// </summary>
        internal void GetAllGroups(string GroupDnSearchBase)
        {

            DirectoryEntry de = new DirectoryEntry("LDAP://" + GroupDnSearchBase);
            DirectorySearcher ds = new DirectorySearcher(de);
            ds.Sort = new SortOption("name", SortDirection.Ascending);

            ds.PropertiesToLoad.Add("name");
            ds.PropertiesToLoad.Add("memberof");
            ds.PropertiesToLoad.Add("member");


            ds.Filter = "(&(objectCategory=Group))";
            SearchResultCollection src = ds.FindAll();
            foreach (SearchResult r in src)
            {
                // Checked because an entry may lack the attribute, and indexing an empty value
                // collection would throw.
                if (r.Properties["name"].Count > 0)
                    LogHelper.Log(LogTarget.File, r.Properties["name"][0].ToString());

                if (0 < r.Properties["memberof"].Count)
                {
                    LogHelper.Log(LogTarget.File, "  Member of...");
                    foreach (string grp in r.Properties["memberof"])
                    {
                        LogHelper.Log(LogTarget.File, "    " + grp);
                    }
                }

                if (0 < r.Properties["member"].Count)
                {
                    LogHelper.Log(LogTarget.File, "  Members");
                    foreach (string mbr in r.Properties["member"])
                    {
                        LogHelper.Log(LogTarget.File, "    " + mbr);
                    }
                }
            }
            // Disposed in reverse order of creation; the collection from FindAll holds its own
            // unmanaged resources and needs its own Dispose.
            src.Dispose();
            ds.Dispose();
            de.Dispose();
        }
        /// <summary>
        /// Logs the name of each object under the search base that is both in the User category and
        /// of class person.
        /// </summary>
        internal void GetAllUsers(string UserDnSearchBase)
        {
            DirectoryEntry de = new DirectoryEntry("LDAP://" + UserDnSearchBase);
            DirectorySearcher ds = new DirectorySearcher(de);

            ds.Filter = "(&(objectCategory=User)(objectClass=person))";
            SearchResultCollection src = ds.FindAll();
            foreach (SearchResult r in src)
            {
                LogHelper.Log(LogTarget.File, r.Properties["name"][0].ToString());
            }
            src.Dispose();
            ds.Dispose();
            de.Dispose();
        }
        /// <summary>
        /// Creates a searcher over the entry that loads only these six attributes; Filter is left
        /// at its default for the caller to set.
        /// </summary>
        private DirectorySearcher BuildUserSearcher(DirectoryEntry de)
        {
            DirectorySearcher ds = new DirectorySearcher(de);

            ds.PropertiesToLoad.Add("name");
            ds.PropertiesToLoad.Add("mail");
            ds.PropertiesToLoad.Add("givenname");
            ds.PropertiesToLoad.Add("sn");
            ds.PropertiesToLoad.Add("userPrincipalName");
            ds.PropertiesToLoad.Add("distinguishedName");

            return ds;
        }
        /// <summary>
        /// Asks a domain controller for the named domain and reads the distinguished name of its
        /// root entry, for example "DC=corp,DC=local" for the domain corp.local.
        /// </summary>
        private string GetDomainDN(string domain)
        {
            DirectoryContext objContext = new DirectoryContext(DirectoryContextType.Domain, domain);
            Domain objDomain = Domain.GetDomain(objContext);
            DirectoryEntry entry = objDomain.GetDirectoryEntry();
            string dn = entry.Properties["DistinguishedName"].Value.ToString();
            return dn;
        }
        /// <summary>
        /// Returns the user found by the configured identity type under the user search base, or
        /// null when any exception occurs.
        /// </summary>
        internal UserPrincipal GetAUser(string userName)
        {
            try
            {
                LogHelper.Log(LogTarget.File, "GetAUser in ldap :userName:" + userName);
                using (var context = new PrincipalContext(ContextType.Domain, null, _ADSettings.userSearchBase))
                {
                    // For principal-name lookups the suffix from GetDomainName is appended unless
                    // the name already contains it, so "jdoe" gains the suffix and a name that
                    // already holds it is left unchanged.
                    if (_ADSettings.userIdentityType == ActiveDirectoryIdentityType.UserPrincipalName)
                    {
                        if (!userName.Contains(_ADSettings.GetDomainName()))
                            userName += _ADSettings.GetDomainName();
                    }
                    // find a user
                    UserPrincipal user = UserPrincipal.FindByIdentity(context, (IdentityType)_ADSettings.userIdentityType, userName);
                    // A failed lookup leaves user null, so reading its name here throws and the
                    // catch returns null instead.
                    LogHelper.Log(LogTarget.File, "GetAUser in ldap :UserPrincipalName:" + user.UserPrincipalName);

                    return user;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.File, "GetAUser in ldap :Exception:" + ex.Message);

                return null;
            }
        }
        /// <summary>
        /// Validates the password through a context rooted at the user search base; the name is
        /// passed as given, without the suffix handling the lookup methods apply.
        /// </summary>
        public bool IsAuthenticated(string userName, string Password)
        {
            Boolean isAutheticated = true;
            // An empty password is refused before any directory call, so an unauthenticated bind
            // cannot count as a successful login.
            if (string.IsNullOrEmpty(Password))
                return false;
            try
            {
                using (var context = new PrincipalContext(ContextType.Domain, null, _ADSettings.userSearchBase))
                {
                    isAutheticated = context.ValidateCredentials(userName, Password);
                    LogHelper.Log(LogTarget.File, "test LDAP IsAuthenticated result 2:plain text:" + isAutheticated.ToString());
                    return isAutheticated;
                }
            }
            catch (Exception ex)
            {
                // Any directory error counts as a failed login.
                LogHelper.Log(LogTarget.File, "test LDAP IsAuthenticated faild ::" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Checks credentials against the domain the process runs under: it opens the context as
        /// DOMAIN\name with the password, validates the bare name, and also requires a connected
        /// server. It has no catch, so a failed context construction throws to the caller.
        /// </summary>
        public bool XXIsAuthenticated(string UserName, string Password)
        {
            Boolean isAutheticated = false;

            String domainName = System.Environment.UserDomainName;

            String username = domainName + @"\" + UserName;

            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domainName, username, Password))
            {
                isAutheticated = context.ValidateCredentials(UserName, Password) && context.ConnectedServer != null;
            }

            return isAutheticated;
        }

        /// <summary>
        /// Maps a user to "admin", "agent" or "supervisor", or returns null when the user is
        /// missing, matches no configured group, or any exception occurs. It first tests IsMemberOf
        /// against each configured group in that priority order, then falls back to scanning the
        /// user's authorization groups.
        /// </summary>
        public string GetRole(string UserName)
        {
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, null, _ADSettings.userSearchBase))
                {
                    if (_ADSettings.userIdentityType == ActiveDirectoryIdentityType.UserPrincipalName)
                    {
                        if (!UserName.Contains(_ADSettings.GetDomainName()))
                            UserName += _ADSettings.GetDomainName();
                    }
                    // The cast maps by numeric value, so each ActiveDirectoryIdentityType member
                    // must share its number with the matching IdentityType member.
                    UserPrincipal UserPrincipal = UserPrincipal.FindByIdentity(context, (IdentityType)_ADSettings.userIdentityType, UserName);
                    if (UserPrincipal == null)
                        return null;
                    PrincipalSearchResult<Principal> authorizationGroups = UserPrincipal.GetAuthorizationGroups();

                    //all user groups
                    using (var groups = authorizationGroups.GetEnumerator())
                    {
                        // This pass only logs group names; a group that cannot be resolved throws
                        // NoMatchingPrincipalException, which is ignored so logging continues with
                        // the next one.
                        while (groups.MoveNext())
                        {
                            try
                            {
                                var grp = groups.Current;
                                LogHelper.Log(LogTarget.File, "user Group Name: " + grp.Name);
                            }
                            catch (NoMatchingPrincipalException)
                            {
                            }
                        }
                    }
                    //end all user group

                    //test if is admin with group
                    if (!string.IsNullOrEmpty(_ADSettings.adminGroupName))
                    {
                        // An empty admin group name skips this check, and a group that is not
                        // found falls through to the next role rather than ending the lookup.
                        var group = FindGroup(_ADSettings.groupDnSearchBase, _ADSettings.adminGroupName);
                        if (group != null)
                        {
                            if (checkUserInGroup(UserPrincipal, group))
                            {
                                LogHelper.Log(LogTarget.File, "user is admin group");
                                return "admin";
                            }
                        }
                    }
                    //test if is agent with group
                    if (!string.IsNullOrEmpty(_ADSettings.agentGroupName))
                    {
                        var group = FindGroup(_ADSettings.groupDnSearchBase, _ADSettings.agentGroupName);
                        if (group != null)
                        {
                            if (checkUserInGroup(UserPrincipal, group))
                                return "agent";
                        }
                    }
                    //test if is supervisor with group
                    if (!string.IsNullOrEmpty(_ADSettings.supervisorGroupName))
                    {
                        var group = FindGroup(_ADSettings.groupDnSearchBase, _ADSettings.supervisorGroupName);
                        if (group != null)
                        {
                            if (checkUserInGroup(UserPrincipal, group))
                                return "supervisor";
                        }
                    }
                    //test if is a member of parent groups
                    //for a child ou
                    // Ordered admin, agent, supervisor, so the highest role among the groups wins.
                    var result = UserPrincipal.GetAuthorizationGroups().OrderBy(g => g.Name == _ADSettings.adminGroupName ? 0 : g.Name == _ADSettings.agentGroupName ? 1 : 2).ToList();
                    // GetAuthorizationGroups includes groups reached through nesting, which is how
                    // a member of a parent group gets a role here. Supervisor and unrelated groups
                    // share sort key 2, and OrderBy keeps their original order. Example: groups
                    // Staff, Supervisors, Agents with agentGroupName "Agents" sort to Agents,
                    // Staff, Supervisors, and the loop returns "agent".
                    LogHelper.Log(LogTarget.File, "ldap user groups" + result.ToString());

                    // Returns on the first group whose name equals any configured role name; the
                    // comparison is exact, case included.
                    for (int i = 0; i < result.Count(); i++)
                    {
                        LogHelper.Log(LogTarget.File, "ldap user groups" + result.ElementAt(i).ToString());
                        LogHelper.Log(LogTarget.File, "ldap user groups" + result.ElementAt(i).Name);
                        if (result.ElementAt(i).Name == _ADSettings.adminGroupName
                             || result.ElementAt(i).Name == _ADSettings.agentGroupName
                             || result.ElementAt(i).Name == _ADSettings.supervisorGroupName)
                        {
                            return result.ElementAt(i).Name == _ADSettings.adminGroupName ? "admin" : result.ElementAt(i).Name == _ADSettings.agentGroupName ? "agent" : "supervisor";
                        }
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.File, "ldap user groups exception" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Wraps IsMemberOf so that any lookup error, including unresolvable or ambiguous
        /// principals, is logged and read as not a member.
        /// </summary>
        public bool checkUserInGroup(UserPrincipal user, GroupPrincipal group)
        {
            try
            {
                return user.IsMemberOf(group);
            }
            catch (NoMatchingPrincipalException Nex)
            {
                LogHelper.Log(LogTarget.File, "checkUserInGroup NoMatchingPrincipalException" + Nex.Message);
                return false;
            }
            catch (MultipleMatchesException Mex)
            {
                LogHelper.Log(LogTarget.File, "checkUserInGroup MultipleMatchesException" + Mex.Message);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.File, "checkUserInGroup exception" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Role lookup rooted at _ldapPath, so it needs the two-string constructor; it returns the
        /// first authorization group literally named "admin" or "agent".
        /// </summary>
        public string XXGetRole(string UserName)
        {
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, null, _ldapPath))
                {
                    UserPrincipal UserPrincipal = UserPrincipal.FindByIdentity(context, UserName);
                    if (UserPrincipal == null)
                        return null;
                    PrincipalSearchResult<Principal> authorizationGroups = UserPrincipal.GetAuthorizationGroups();

                    // First throws when nothing matches; the catch below returns null in that
                    // case.
                    Principal authorization = authorizationGroups.First(x => (x.Name == "admin" || x.Name == "agent"));
                    if (authorization != null)
                        return authorization.Name;
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Returns the user's mail attribute, or the user principal name when mail is empty, or
        /// null when the user is missing or a lookup fails.
        /// </summary>
        public string GetUserEmail(string UserName)
        {
            try
            {
                LogHelper.Log(LogTarget.File, "ldap GetUserEmail" + _ADSettings.userSearchBase + ":::" + UserName);
                using (var context = new PrincipalContext(ContextType.Domain, null, _ADSettings.userSearchBase))
                {
                    if (_ADSettings.userIdentityType == ActiveDirectoryIdentityType.UserPrincipalName)
                    {
                        if (!UserName.Contains(_ADSettings.GetDomainName()))
                            UserName += _ADSettings.GetDomainName();
                    }
                    // find a user
                    UserPrincipal user = UserPrincipal.FindByIdentity(context, (IdentityType)_ADSettings.userIdentityType, UserName);
                    if (user == null)
                        return null;
                    if (string.IsNullOrEmpty(user.EmailAddress))
                    {
                        return user.UserPrincipalName;
                    }
                    return user.EmailAddress;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.File, "ldap GetUserEmail exception" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Same lookup as GetUserEmail, returning the given name; null for a missing user or any
        /// error.
        /// </summary>
        public string GetUserFirstName(string UserName)
        {
            try
            {

                LogHelper.Log(LogTarget.File, "ldap GetUserFirstName  " + UserName);
                using (var context = new PrincipalContext(ContextType.Domain, null, _ADSettings.userSearchBase))
                {
                    if (_ADSettings.userIdentityType == ActiveDirectoryIdentityType.UserPrincipalName)
                    {
                        if (!UserName.Contains(_ADSettings.GetDomainName()))
                            UserName += _ADSettings.GetDomainName();
                    }
                    // find a user
                    UserPrincipal user = UserPrincipal.FindByIdentity(context, (IdentityType)_ADSettings.userIdentityType, UserName);
                    if (user == null)
                        return null;
                    return user.GivenName;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.File, "ldap GetUserFirstName exception" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Same lookup as GetUserEmail, returning the surname; null for a missing user or any
        /// error.
        /// </summary>
        public string GetUserSecoundName(string UserName)
        {
            try
            {
                LogHelper.Log(LogTarget.File, "ldap GetUserSecoundName  " + UserName);
                using (var context = new PrincipalContext(ContextType.Domain, null, _ADSettings.userSearchBase))
                {
                    if (_ADSettings.userIdentityType == ActiveDirectoryIdentityType.UserPrincipalName)
                    {
                        if (!UserName.Contains(_ADSettings.GetDomainName()))
                            UserName += _ADSettings.GetDomainName();
                    }
                    // find a user
                    UserPrincipal user = UserPrincipal.FindByIdentity(context, (IdentityType)_ADSettings.userIdentityType, UserName);
                    if (user == null)
                        return null;
                    return user.Surname;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogTarget.File, "ldap GetUserSecoundName exception" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates an enabled account with the given name and password in an organizational unit
        /// beneath _ldapPath, returning false on any failure, such as an existing name or a
        /// password the domain policy rejects.
        /// </summary>
        public bool AddUser(string UserName, string Password)
        {
            //create user in organization unit
            string oLDAPPath = string.Format("OU={0},{1}", _OU, _ldapPath);


            try
            {
                // For _OU "Staff" and _ldapPath "DC=corp,DC=local" the container is
                // "OU=Staff,DC=corp,DC=local"; the context targets the domain the process runs
                // under.
                var domainName = System.Environment.UserDomainName;

                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domainName, oLDAPPath))
                {
                    // The true argument creates the account enabled; it exists in the directory
                    // only after Save.
                    UserPrincipal NewADUSer = new UserPrincipal(context, UserName, Password, true);

                    // Save new user to AD
                    NewADUSer.Save();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Returns the first value of the named property as a string, or an empty string when the
    /// search result holds no value for it.
    /// </summary>
    public static class ADExtensionMethods
    {
        public static string GetPropertyValue(this SearchResult sr, string propertyName)
        {
            string propertyValue = string.Empty;
            if (0 < sr.Properties[propertyName].Count)
                propertyValue = sr.Properties[propertyName][0].ToString();
            return propertyValue;
        }
    }
}
