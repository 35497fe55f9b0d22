/*
 * Manages a project's membership: listing available and pending users, inviting by email,
 * resending or deleting pending invitations, and removing or editing members. Projects live in
 * BackEndDB's ProjectsCollection with an embedded users list. Each member change reads the whole
 * project, edits that list in memory and writes the full list back with a single Set update.
 * Invitations are PendingUser documents matched on email and projectId, and each invite or resend
 * mails a registration link through MailService. Every action catches exceptions and returns an
 * anonymous object as JSON, so callers must inspect its fields rather than the HTTP status.
 */
using BackEndTemplate.Models;
using DashBoardTemplate.ApplicationServices;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using BackEndTemplate.App_Start;
using AspNet.Identity.MongoDB;

namespace BackEndTemplate.Controllers
{
    public class UserController : Controller
    {
        BackEndDB _db = new BackEndDB();
        MailService mailServ = new MailService();

        #region Invitation Handle

        [HttpGet]
        public ActionResult GetAvailableUsers(string projectId)
        {
            object res = new object();

            try
            {
                // An unknown projectId makes FirstOrDefault return null, so the users dereference
                // throws and the catch returns res 0 with the message. Otherwise, only members
                // whose user_available flag is true are listed.
                res = _db.ProjectsCollection.Find(x => x._id == projectId).FirstOrDefault().users.Where(x => x.user_available).ToList();
            }
            catch (Exception ex)
            {
                res = new { res = 0, error = ex.Message };
            }
            return Json(res, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult InviteUser(string email, string role, string projectId, string project_name, int user_SLALEVELID, string chattingType, string branchId)
        {

            object res = new object();
            try

            {

                // The check is syntactic only, via IsValidEmailAddress; a badly formed address is
                // reported with the user_not_found code.
                if (!IsValidEmailAddress(email))
                {
                    res = new { res = "user_not_found", error = " User Not Found" };
                    return Json(res, JsonRequestBehavior.AllowGet);
                }

                var project = _db.ProjectsCollection.Find<Project>(x => x._id == projectId).FirstOrDefault();
                if (project == null)
                {
                    res = new { res = "project_not_found", error = " project Not Found" };
                    return Json(res, JsonRequestBehavior.AllowGet);
                }
                // A store and manager are built here from the Mongo connection name rather than
                // taken from the UserManager property. They are used only to look up an account by
                // email.
                var store = new UserStore<ApplicationUser>("Mongo");
                ApplicationUserManager userManager = new ApplicationUserManager(store);
                var user = userManager.FindByEmail(email);
                if (user != null)
                {
                    // For an existing account the checks run in this order: not in this project's
                    // users list gives already_a_member_in_anther_project; in the list as owner
                    // gives invite_yourself; any other role gives already_a_member. Only an email
                    // with no account reaches the invitation step.
                    if (!project.users.Exists(x => x.id_user == user.Id))
                    {
                        res = new { res = "already_a_member_in_anther_project", error = "already a member in Anther Project" };
                        return Json(res, JsonRequestBehavior.AllowGet);
                    }
                    var existingUser = project.users.Find(projectUser => projectUser.id_user == user.Id);
                    if (existingUser.role == "owner")
                    {
                        res = new { res = "invite_yourself", error = " invite yourself" }; return Json(res, JsonRequestBehavior.AllowGet);
                    }
                    else
                    {
                        res = new { res = "already_a_member", error = "already a member" }; return Json(res, JsonRequestBehavior.AllowGet);
                    }

                }

                PendingUser pendingUser = new PendingUser
                {
                    email = email,
                    role = role,
                    projectId = projectId,
                    createdAt = DateTime.Now
                };
                // Deduplicates on the email and projectId pair. The first invite inserts the
                // PendingUser; a repeat leaves the stored record untouched and returns the newly
                // built, unsaved object with the resend message.
                var checkPendingUserEx = _db.PendingUsersCollection.Find(z => z.email == email && z.projectId == projectId).FirstOrDefault();
                if (checkPendingUserEx == null)
                {
                    _db.PendingUsersCollection.InsertOne(pendingUser);
                    res = new { res = "success", response = pendingUser, message = "INVITE USER  * COMPLETE *" };
                }
                else
                {
                    res = new { res = "success", response = pendingUser, message = "RESEND INVITE USER  " };
                }

                // Runs in both branches, so a repeat invite sends another mail. If sending throws,
                // the catch replaces the success payload with res error, even though the insert
                // has already happened.
                SendRegisterMail(email, project_name);


            }
            catch (Exception ex)
            {
                res = new { res = "error", error = ex.Message };
            }
            return Json(res, JsonRequestBehavior.AllowGet);
        }

        private void SendRegisterMail(string email, string project_name)
        {
            // Passing the request scheme makes Url.Action produce an absolute link to
            // Account/Register, which a mail client needs. The project name is HTML-encoded only
            // in the body, where it sits inside markup.
            var strUrl = Url.Action("Register", "Account", new { }, Request.Url.Scheme);
            mailServ.SendMail(email, "Invitation From " + project_name, "This is invitation mail to join " + HttpUtility.HtmlEncode(project_name) + " . join us Click  <a href=\"" + strUrl + "\">here</a>");
        }

        [HttpPost]
        public ActionResult ResendInviteUser(string project_name, string pendingInvitationId)
        {
            object res = new object();
            try

            {

                // Looked up by the invitation id alone; project_name only fills the mail text and
                // is not checked against the invitation's projectId.
                var checkPendingUserEx = _db.PendingUsersCollection.Find(z => z._id == pendingInvitationId).FirstOrDefault();
                if (checkPendingUserEx == null)
                {
                    res = new { res = false, error = "INVITE USER  * Failed *" };

                }
                else
                {

                    res = new { res = true, response = checkPendingUserEx, message = "INVITE USER  * Completed *" };
                    SendRegisterMail(checkPendingUserEx.email, project_name);
                }




            }
            catch (Exception ex)
            {
                res = new { res = false, error = ex.Message };
            }
            return Json(res, JsonRequestBehavior.AllowGet);
        }

        [HttpDelete]
        public ActionResult DeletePendingInvitation(string pendingInvitationId)
        {
            object res = new object();
            try
            {
                // When no invitation matches, res stays the empty object created above, and the
                // response serializes as {} with neither res nor error set.
                var pendingUser = _db.PendingUsersCollection.Find(x => x._id == pendingInvitationId).FirstOrDefault();
                if (pendingUser != null)
                {
                    _db.PendingUsersCollection.DeleteOne(a => a._id == pendingInvitationId);
                    res = new { res = true, response = pendingUser, message = "pendingInvitation Deleted" };
                }
            }
            catch (Exception ex)
            {
                res = new { res = false, error = ex.Message };
            }
            return Json(res, JsonRequestBehavior.AllowGet);
        }
        public bool IsValidEmailAddress(string email)
        {
            try
            {
                // The MailAddress constructor throws on a null, empty or malformed address, and
                // the bare catch turns any such exception into false.
                var mail = new System.Net.Mail.MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }

        [HttpGet]
        public ActionResult GetPendingUsers(string projectId)
        {
            object res = new object();

            try
            {
                res = _db.PendingUsersCollection.Find(x => x.projectId == projectId).ToList();
            }
            catch (Exception ex)
            {
                res = new { res = 0, error = ex.Message };
            }
            return Json(res, JsonRequestBehavior.AllowGet);
        }
        #endregion
        private ApplicationUserManager _userManager;
        public ApplicationUserManager UserManager
        {
            get
            {
                // Returns the assigned manager when one is set; otherwise it resolves the
                // per-request manager from the OWIN context on every read.
                return _userManager ?? HttpContext.GetOwinContext().GetUserManager<ApplicationUserManager>();
            }
            private set
            {
                _userManager = value;
            }
        }
        [HttpPost]
        public ActionResult DeleteProjectUser(string projectId, string projectUserId)
        {
            object res = new object();
            try
            {
                // The lookup throws if the project is missing, which lands in the catch. ToList
                // works on a copy of the list, and the edited copy replaces the stored users
                // array.
                List<ProjectUser> users = _db.ProjectsCollection.Find<Project>(project => project._id == projectId).FirstOrDefault().users.ToList();

                if (users.Exists(projectUser => projectUser.id_user == projectUserId))
                {
                    var deletedUser = users.Find(projectUser => projectUser.id_user == projectUserId);
                    // Removes only the first match; if the list held the same id_user twice, the
                    // other entry would remain.
                    users.Remove(deletedUser);

                    var update = Builders<Project>.Update.Set(x => x.users, users);
                    _db.ProjectsCollection.UpdateOne(x => x._id == projectId, update);
                    res = new { res = true, response = deletedUser, error = "project user Deleted!" };
                }
                else
                {
                    res = new { res = false, response = "", error = "project user Not found!" };
                }
            }
            catch (Exception ex)
            {
                res = new { res = false, error = ex.Message };
            }

            return Json(res, JsonRequestBehavior.AllowGet);
        }
        [HttpPost]
        public ActionResult UpdateProjectUserConfig(string projectID, string projectUser_id, string role, string branchId)
        {
            object res = new object();
            try
            {
                List<ProjectUser> users = _db.ProjectsCollection.Find<Project>(x => x._id == projectID).FirstOrDefault().users;

                if (users.Exists(x => x.id_user == projectUser_id))
                {
                    // The entry is changed in place inside the project's own users list, which is
                    // then written back whole. If no entry matches, res stays the empty object and
                    // nothing is written.
                    var projectUser = users.FirstOrDefault(x => x.id_user == projectUser_id);
                    projectUser.role = role;
                    projectUser.updatedAt = DateTime.Now;

                    var update = Builders<Project>.Update.Set(x => x.users, users);
                    _db.ProjectsCollection.UpdateOne(x => x._id == projectID, update);
                    res = new { res = true, response = projectUser, message = "update role" };
                }
            }
            catch (Exception ex)
            {
                res = new { res = false, error = ex.Message };
            }

            return Json(res, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult UpdateProjectUserStatus(string projectId, string projectUser_id, bool user_available)
        {
            object res = new object();
            try
            {
                var project_details = _db.ProjectsCollection.Find<Project>(x => x._id == projectId).FirstOrDefault();
                var users = project_details.users.ToList();
                // Unlike the role update, a missing member here returns res false with an error.
                // Only user_available changes, and that flag is what GetAvailableUsers filters on.
                if (users.Any(x => x.id_user == projectUser_id))
                {
                    var projectUser = users.Find(x => x.id_user == projectUser_id);
                    projectUser.user_available = user_available;

                    var update = Builders<Project>.Update.Set(x => x.users, users);
                    _db.ProjectsCollection.UpdateOne(x => x._id == projectId, update);
                    res = new { res = true, message = "Status Changed !" };
                }
                else
                {
                    res = new { res = false, error = "project user Not found!" };
                }
            }
            catch (Exception ex)
            {
                res = new { res = false, error = ex.Message };
            }
            return Json(res, JsonRequestBehavior.AllowGet);
        }
    }
}
