/*
 * Tests the user controller's invitation and project-membership actions. For each test the
 * constructor creates an owner and an agent and inserts a "Desk" project that lists both, so every
 * test works on its own project id. Outcomes are checked through the controller's own read
 * actions, through Users, which reloads the stored project, or through the mail log that
 * TestSupport.MailFor polls. Most actions report their result in a "res", "message" or "error"
 * field of the returned data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BackEndTemplate.App_Start;
using BackEndTemplate.Controllers;
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class UserControllerTests
    {
        readonly UserController controller = TestSupport.Controller<UserController>();
        readonly BackEndDB db = new BackEndDB();
        readonly ApplicationUser owner = TestSupport.NewUser();
        readonly ApplicationUser agent = TestSupport.NewUser();
        /// <summary>
        /// Filled in the constructor; the tests read project._id only after InsertOne has stored
        /// the project.
        /// </summary>
        readonly Project project;

        public UserControllerTests()
        {
            project = new Project
            {
                name = "Desk",
                users = new List<ProjectUser>
                {
                    new ProjectUser { id_user = owner.Id, role = "owner" },
                    new ProjectUser { id_user = agent.Id, role = "agent" }
                }
            };
            db.ProjectsCollection.InsertOne(project);
        }

        string Invite(string email)
        {
            // Returns only the "res" outcome code. The role, project name and remaining arguments
            // are the same on every call, so only the email varies.
            return (string)TestSupport.Json(controller.InviteUser(email, "agent", project._id, "Desk", 1, "chat", null))["res"];
        }

        [Fact]
        public void InviteUserKeepsThePendingUserAndMailsTheRegisterLink()
        {
            // A random local part keeps this address from already being pending or registered by
            // another test.
            var email = "new" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.org";
            var json = TestSupport.Json(controller.InviteUser(email, "agent", project._id, "Desk", 1, "chat", null));
            Assert.Equal("INVITE USER  * COMPLETE *", (string)json["message"]);
            // Inviting the same email to the same project again answers the resend message. The
            // trailing spaces are part of the expected text.
            Assert.Equal("RESEND INVITE USER  ", (string)TestSupport.Json(controller.InviteUser(email, "agent", project._id, "Desk", 1, "chat", null))["message"]);

            var pending = TestSupport.Json(controller.GetPendingUsers(project._id));
            Assert.Equal(email, (string)pending.Single()["email"]);
            // MailFor re-reads the log up to 50 times, 100 ms apart (about five seconds), until
            // the address appears.
            var mail = TestSupport.MailFor(email);
            Assert.Contains("Invitation From Desk", mail);
            Assert.Contains("http://localhost/Account/Register", mail);

            // An invitation to another project is kept as well, and its name is text in the mail.
            var other = new Project { name = "Lab", users = new List<ProjectUser>() };
            db.ProjectsCollection.InsertOne(other);
            // A project name containing HTML characters is accepted as it is.
            Assert.Equal("INVITE USER  * COMPLETE *", (string)TestSupport.Json(controller.InviteUser(email, "agent", other._id, "R&D <b>Lab</b>", 1, "chat", null))["message"]);
            Assert.Equal(email, (string)TestSupport.Json(controller.GetPendingUsers(other._id)).Single()["email"]);
            // The mail shows the name HTML-encoded, with & as &amp; and < > as &lt; &gt;.
            Assert.Contains("join R&amp;D &lt;b&gt;Lab&lt;/b&gt; .", TestSupport.MailFor("R&amp;D"));
        }

        [Fact]
        public void InviteUserRefusesBadEmailsUnknownProjectsAndExistingUsers()
        {
            // A malformed address answers user_not_found, and a random project id answers
            // project_not_found.
            Assert.Equal("user_not_found", Invite("not an email"));
            Assert.Equal("project_not_found", (string)TestSupport.Json(controller.InviteUser("a@example.org", "agent", ObjectId.GenerateNewId().ToString(), "Desk", 1, "chat", null))["res"]);
            Assert.Equal("invite_yourself", Invite(owner.EmailAddress));
            Assert.Equal("already_a_member", Invite(agent.EmailAddress));
            // A registered user who is not in this project answers
            // already_a_member_in_anther_project, even though that user belongs to no project at
            // all.
            Assert.Equal("already_a_member_in_anther_project", Invite(TestSupport.NewUser().EmailAddress));
        }

        [Fact]
        public void ResendInviteUserMailsAgainOnlyForAPendingInvitation()
        {
            // The pending record is inserted directly, so the only mail to this random address is
            // the one the resend sends.
            var pending = new PendingUser { email = "again" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.org", projectId = project._id };
            db.PendingUsersCollection.InsertOne(pending);

            Assert.True((bool)TestSupport.Json(controller.ResendInviteUser("Desk", pending._id))["res"]);
            Assert.Contains(pending.email, TestSupport.MailFor(pending.email));
            // An id with no pending record answers false.
            Assert.False((bool)TestSupport.Json(controller.ResendInviteUser("Desk", ObjectId.GenerateNewId().ToString()))["res"]);
        }

        [Fact]
        public void DeletePendingInvitationRemovesIt()
        {
            var pending = new PendingUser { email = "gone@example.org", projectId = project._id };
            db.PendingUsersCollection.InsertOne(pending);

            Assert.Equal("pendingInvitation Deleted", (string)TestSupport.Json(controller.DeletePendingInvitation(pending._id))["message"]);
            // This project had only the one pending invitation, so the list comes back empty.
            Assert.Empty(TestSupport.Json(controller.GetPendingUsers(project._id)));
        }

        /// <summary>
        /// Reloads the project from the collection so the tests see what the controller stored.
        /// </summary>
        List<ProjectUser> Users()
        {
            return db.ProjectsCollection.Find(p => p._id == project._id).First().users;
        }

        [Fact]
        public void DeleteProjectUserRemovesOnlyAMember()
        {
            Assert.True((bool)TestSupport.Json(controller.DeleteProjectUser(project._id, agent.Id))["res"]);
            Assert.Equal(new[] { owner.Id }, Users().Select(u => u.id_user));
            // Removing the same user a second time answers an error message instead of res.
            Assert.Equal("project user Not found!", (string)TestSupport.Json(controller.DeleteProjectUser(project._id, agent.Id))["error"]);
        }

        [Fact]
        public void UpdateProjectUserConfigChangesTheRole()
        {
            controller.UpdateProjectUserConfig(project._id, agent.Id, "admin", null);
            Assert.Equal("admin", Users().Single(u => u.id_user == agent.Id).role);
        }

        [Fact]
        public void GetAvailableUsersListsTheUsersThatUpdateProjectUserStatusMadeAvailable()
        {
            // Turning availability on lists the agent, and turning it off empties the list again.
            controller.UpdateProjectUserStatus(project._id, agent.Id, true);
            Assert.Equal(agent.Id, (string)TestSupport.Json(controller.GetAvailableUsers(project._id)).Single()["id_user"]);

            controller.UpdateProjectUserStatus(project._id, agent.Id, false);
            Assert.Empty(TestSupport.Json(controller.GetAvailableUsers(project._id)));
        }

        [Fact]
        public void UserManagerIsTheOneRegisteredForTheRequest()
        {
            // Repeated reads on one controller give the same manager, while a controller built for
            // a new request gets another one, matching a manager registered per request.
            var manager = controller.UserManager;
            Assert.NotNull(manager);
            Assert.Same(manager, controller.UserManager);
            Assert.Equal(owner.UserName, manager.FindByIdAsync(owner.Id).Result.UserName);
            Assert.NotSame(manager, TestSupport.Controller<UserController>().UserManager);
        }
    }
}
