/*
 * Exercises AccountService and ApplicationUserManager against the MongoDB-backed user and project
 * collections: sign-in with a local password, password checks on create, project member listings,
 * and sign-in through a directory that is configured per host name. Each test seeds its own
 * account through TestSupport.NewUser and, where needed, a project in BackEndDB. It then reads the
 * ApiResponse either directly or as JSON through TestSupport.Json. The Login helper sets up a
 * request for the given host before each call, because directory sign-in depends on the installer
 * config stored under that host name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackEndTemplate.App_Start;
using BackEndTemplate.ApplicationServices;
using BackEndTemplate.Models;
using Microsoft.AspNet.Identity.Owin;
using MongoDB.Driver;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class AccountServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the service, the manager and
        /// the database handle are never shared between tests.
        /// </summary>
        readonly AccountService service = new AccountService();
        readonly ApplicationUserManager manager = ApplicationUserManager.Create();
        readonly BackEndDB db = new BackEndDB();

        /// <summary>
        /// Email is optional, so one helper covers sign-in by user name and sign-in by address.
        /// ldap selects directory sign-in. The second argument is always null, and the client
        /// address is fixed.
        /// </summary>
        Task<ApiResponse> Login(string userName, string password, bool ldap, string email = null, string host = "localhost")
        {
            // The host set here is the one that InstallerConfigService looks up, so the directory
            // tests pass the domain they configured.
            TestSupport.Request("http://" + host + "/");
            var model = new LoginViewModel { UserName = userName, Email = email, Password = password };
            return service.Login(model, null, manager, ldap, new ApplicationSignInManager(manager), "127.0.0.1");
        }

        /// <summary>
        /// chatbotId is null for projects that only hold members. The directory tests pass the
        /// chatbot id of the installer config, so that login can find the project.
        /// </summary>
        Project NewProject(string chatbotId, params ProjectUser[] users)
        {
            var project = new Project { name = "P", chatbotId = chatbotId, users = users.ToList() };
            db.ProjectsCollection.InsertOne(project);
            return project;
        }

        [Fact]
        public async Task LoginSignsInAProgramAccountOnlyWithItsPassword()
        {
            // The test relies on TestSupport.NewUser giving the account the password secret1.
            var user = TestSupport.NewUser();

            var json = TestSupport.Json(await Login(user.UserName, "secret1", false));
            Assert.Equal((int)Status.Success, (int)json["statusCode"]);
            Assert.Equal((int)SignInStatus.Success, (int)json["output"]["result"]);
            Assert.Equal(user.Id, (string)json["output"]["userID"]);
            // With a null user name, the account is found by its email address instead.
            Assert.Equal((int)SignInStatus.Success, (int)TestSupport.Json(await Login(null, "secret1", false, user.EmailAddress))["output"]["result"]);
            Assert.Equal((int)SignInStatus.Failure, (int)TestSupport.Json(await Login(user.UserName, "wrong", false))["output"]["result"]);

            // An unknown name gives a Failed status and a message, not a SignInStatus in the
            // output.
            var unknown = await Login("nobody", "secret1", false);
            Assert.Equal(Status.Failed, unknown.statusCode);
            Assert.Equal("Invalid login attempt", unknown.message);
        }

        [Fact]
        public async Task CreateRefusesAPasswordShorterThanTheValidatorAllows()
        {
            var user = new ApplicationUser { UserName = "short" + Guid.NewGuid().ToString("N") };
            // abc has three characters, below the six the validator asks for. The create fails,
            // and the check below shows that nothing was stored.
            var result = await manager.CreateAsync(user, "abc");
            Assert.False(result.Succeeded);
            Assert.Contains("Passwords must be at least 6 characters.", result.Errors);
            Assert.Null(manager.FindByName(user.UserName));
        }

        [Fact]
        public async Task GetUsersGivesTheProjectsAccountsWithRoleAndGroups()
        {
            var user = TestSupport.NewUser();
            manager.AddToRole(user.Id, "agent");
            // The second member is a fresh ObjectId with no account behind it. Single() below
            // shows that such members are left out of the list.
            var project = NewProject(null, new ProjectUser { id_user = user.Id }, new ProjectUser { id_user = MongoDB.Bson.ObjectId.GenerateNewId().ToString() });
            // The group lists the user's id among its members, which is how its name reaches
            // GroupArray.
            db.GroupsCollection.InsertOne(new Group { name = "Sales", members = new List<string> { user.Id } });

            var users = TestSupport.Json((await service.GetUsers(project._id, manager)).output)["usersProject"];
            var item = users.Single();
            Assert.Equal(user.EmailAddress, (string)item["email"]);
            // This expects the first name that TestSupport.NewUser gives the account.
            Assert.Equal("Ann", (string)item["firstname"]);
            Assert.Equal("agent", (string)item["role"]);
            Assert.Equal("Sales", (string)item["GroupArray"].Single());
        }

        [Fact]
        public async Task CurrentUserAndTestCurrentUserGiveTheAccount()
        {
            var user = TestSupport.NewUser();
            manager.AddToRole(user.Id, "admin");
            var current = TestSupport.Json((await service.CurrentUser(manager, user.UserName)).output)["User"];
            // fullname is the first and last name joined by a space.
            Assert.Equal("Ann Lee", (string)current["fullname"]);
            Assert.Equal(user.EmailAddress, (string)current["email"]);
            Assert.Equal("admin", (string)current["role"]);

            // TestCurrentUser answers with the account named general. The account is created here
            // if it is missing, so the test also runs on an empty database.
            var general = manager.FindByName("general") ?? TestSupport.NewUser("general");
            Assert.Equal(general.Id, (string)TestSupport.Json((await service.TestCurrentUser(manager)).output)["User"]["_id"]);
        }

        [Fact]
        public async Task GetProjectUserGivesTheMemberOrProjectNotFound()
        {
            var user = TestSupport.NewUser();
            var project = NewProject(null, new ProjectUser { id_user = user.Id, role = "admin" });

            var member = TestSupport.Json((await service.GetProjectUser(project._id, user.Id, manager)).output)["project_User"];
            Assert.Equal(user.EmailAddress, (string)member["email"]);
            Assert.Equal("admin", (string)member["role"]);
            // A random ObjectId matches no project, so the response carries only the message.
            Assert.Equal("Project not found", (await service.GetProjectUser(MongoDB.Bson.ObjectId.GenerateNewId().ToString(), user.Id, manager)).message);
        }

        [Fact]
        public async Task LoginThroughTheDirectoryRegistersTheUserInTheInstalledProjectWithTheRoleOfItsGroup()
        {
            // The config is stored for the domain used as host below. Its chatBotId matches the
            // project created next, which is where a directory user gets registered.
            new InstallerConfigService().AddNewInstallerConfig(new InstallerConfigModel { domain = "ldap.test", chatBotId = "bot-ldap", useLdap = true, ADSettings = TestSupport.DirectorySettings() });
            var project = NewProject("bot-ldap");

            // The first login creates the local account from the directory entry. The account is
            // marked ISRegisterInAD, gets its email from the entry and takes its role from its
            // group, and the same role is written to its member entry in the project.
            var json = TestSupport.Json(await Login("carol", "carol-pw", true, host: "ldap.test"));
            Assert.Equal((int)Status.Success, (int)json["statusCode"]);
            Assert.Equal((int)SignInStatus.Success, (int)json["output"]["result"]);
            var user = manager.FindByName("carol");
            Assert.Equal(user.Id, (string)json["output"]["userID"]);
            Assert.True(user.ISRegisterInAD);
            Assert.Equal("carol@example.com", user.EmailAddress);
            Assert.Equal("supervisor", user.Roles.Single().Name);
            Assert.Equal("supervisor", db.ProjectsCollection.Find(p => p._id == project._id).First().users.Single(u => u.id_user == user.Id).role);

            // A second login finds the account made by the first and returns the same id, instead
            // of creating another one.
            Assert.Equal(user.Id, (string)TestSupport.Json(await Login("carol", "carol-pw", true, host: "ldap.test"))["output"]["userID"]);
            // A wrong directory password gives the same message as an unknown local user.
            Assert.Equal("Invalid login attempt", (await Login("carol", "wrong", true, host: "ldap.test")).message);
        }

        [Fact]
        public async Task LoginThroughTheDirectoryAddsTheUserToAnInstalledProjectWithoutUsers()
        {
            new InstallerConfigService().AddNewInstallerConfig(new InstallerConfigModel { domain = "empty.test", chatBotId = "bot-empty", useLdap = true, ADSettings = TestSupport.DirectorySettings() });
            // The project is inserted without a users list. After login it holds one member, with
            // the role of the user's group.
            var project = new Project { name = "P", chatbotId = "bot-empty" };
            db.ProjectsCollection.InsertOne(project);

            Assert.Equal((int)SignInStatus.Success, (int)TestSupport.Json(await Login("bob", "bob-pw", true, host: "empty.test"))["output"]["result"]);
            Assert.Equal("agent", db.ProjectsCollection.Find(p => p._id == project._id).First().users.Single().role);
        }

        [Fact]
        public async Task LoginThroughTheDirectoryNeedsTheInstalledChatBotId()
        {
            // No installer config exists for this host, so there is no chatbot id, and login stops
            // before reaching the directory.
            Assert.StartsWith("the chatBotId is Empty", (await Login("carol", "carol-pw", true, host: "not-installed.test")).message);
        }
    }
}
