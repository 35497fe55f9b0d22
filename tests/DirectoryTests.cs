/*
 * Runs LdapUserPrincipalManger against the directory server that TestSupport.DirectorySettings
 * describes. The tests check binding, user lookup, password checks, mapping groups to roles,
 * reading entry values and adding users. Most tests share one manager that matches names by
 * account name; the tests that need other settings build their own.
 */
using System;
using System.Threading.Tasks;
using BackEndTemplate.ApplicationServices;
using BackEndTemplate.Models;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class DirectoryTests
    {
        readonly LdapUserPrincipalManger manager = Manager();

        /// <summary>
        /// identityType chooses which attribute GetAUser matches the given name against. The
        /// default is the account name.
        /// </summary>
        static LdapUserPrincipalManger Manager(ActiveDirectoryIdentityType identityType = ActiveDirectoryIdentityType.SamAccountName)
        {
            return new LdapUserPrincipalManger(TestSupport.DirectorySettings(identityType));
        }

        [Fact]
        public async Task TestConnectionBindsOnlyWithTheRightPasswordAtAnOpenPort()
        {
            var tester = new LdapUserPrincipalManger();
            // The arguments are host, port, bind name, password and a flag. Port 3890 is the test
            // server; 3899 is expected to have nothing serving, so it fails even without
            // credentials.
            Assert.True(await tester.TestConnection("127.0.0.1", 3890, "CN=admin,DC=example,DC=com", "secret", false));
            Assert.False(await tester.TestConnection("127.0.0.1", 3890, "CN=admin,DC=example,DC=com", "wrong", false));
            Assert.False(await tester.TestConnection("127.0.0.1", 3899, null, null, false));
        }

        [Fact]
        public void GetAUserFindsByAccountNameAndByPrincipalName()
        {
            Assert.Equal("alice@example.com", manager.GetAUser("alice").UserPrincipalName);
            // The same short name also resolves when names are matched by principal name.
            Assert.Equal("Alice Admin", Manager(ActiveDirectoryIdentityType.UserPrincipalName).GetAUser("alice").Name);
            Assert.Null(manager.GetAUser("nobody"));
        }

        [Fact]
        public void IsAuthenticatedOnlyForTheRightPassword()
        {
            Assert.True(manager.IsAuthenticated("alice", "alice-pw"));
            Assert.False(manager.IsAuthenticated("alice", "wrong"));
            // An empty password is refused like a wrong one.
            Assert.False(manager.IsAuthenticated("alice", ""));
            Assert.False(manager.IsAuthenticated("nobody", "alice-pw"));
        }

        [Fact]
        public void GetRoleFollowsGroupMembership()
        {
            Assert.Equal("admin", manager.GetRole("alice"));
            Assert.Equal("agent", manager.GetRole("bob"));
            Assert.Equal("supervisor", manager.GetRole("carol"));
            // A user in none of the role groups gets null.
            Assert.Null(manager.GetRole("dave"));
        }

        [Fact]
        public void GetRoleSkipsAGroupNotFoundAndFallsBackToTheUsersGroupsInOrderOfRole()
        {
            var settings = TestSupport.DirectorySettings();
            // The admin group name points at a group that does not exist. That group is skipped,
            // and the other group names still map to their roles.
            settings.adminGroupName = "Nobody";
            Assert.Equal("agent", new LdapUserPrincipalManger(settings).GetRole("bob"));

            // No group is under this search base, so the roles come from the user's own groups.
            settings = TestSupport.DirectorySettings();
            settings.groupDnSearchBase = "OU=Users,DC=example,DC=com";
            // Renaming the admin group to Leads changes which of the user's own groups counts as
            // admin.
            settings.adminGroupName = "Leads";
            var fallback = new LdapUserPrincipalManger(settings);
            Assert.Equal("agent", fallback.GetRole("bob"));
            Assert.Equal("admin", fallback.GetRole("erin"));
        }

        [Fact]
        public void UserDetailsAreTheEntrysValues()
        {
            Assert.Equal("alice@example.com", manager.GetUserEmail("alice"));
            Assert.Equal("bob@example.com", manager.GetUserEmail("bob"));
            Assert.Equal("Alice", manager.GetUserFirstName("alice"));
            Assert.Equal("Admin", manager.GetUserSecoundName("alice"));
        }

        [Fact]
        public void AddUserCreatesAUserWhoCanAuthenticate()
        {
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // This constructor takes a base name and a container instead of full settings, and it
            // is the one used for writing.
            var writer = new LdapUserPrincipalManger("DC=example,DC=com", "Users");
            Assert.True(writer.AddUser(name, "new-pw"));
            Assert.True(manager.IsAuthenticated(name, "new-pw"));
            // Adding a name that already exists returns false.
            Assert.False(writer.AddUser(name, "new-pw"));
        }
    }
}
