/*
 * Serves account data and sign-in for the API by combining ASP.NET Identity users stored in
 * MongoDB with the project and group documents in BackEndDB. The read methods look up a project or
 * user and return anonymous objects wrapped in an ApiResponse. Expected failures are reported
 * through statusCode and message rather than by throwing. Login can first authenticate against
 * Active Directory; on success it creates or refreshes the local Identity user with the directory
 * password, role and names, and adds that user to the chatbot's project. It then signs in locally
 * with the same password, so directory and local accounts share one sign-in path.
 */
using AspNet.Identity.MongoDB;
using BackEndTemplate.App_Start;
using BackEndTemplate.Logger;
using BackEndTemplate.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using System.Web.Mvc;

namespace BackEndTemplate.ApplicationServices
{
    /// <summary>
    /// Apart from its two service fields, the class keeps no per-request state; the user manager
    /// and sign-in manager are passed into each call, so the caller owns their lifetime.
    /// </summary>
    public class AccountService
    {
        /// <summary>
        /// Supplies the installation settings that Login needs: the chatbot id that picks the
        /// project new directory users join, and the Active Directory connection settings.
        /// </summary>
        InstallerConfigService _installerConfigService = new InstallerConfigService();

        /// <summary>
        /// Holds the Mongo collections for projects and groups that every method here reads and
        /// writes; it is public, so callers can reach the same instance.
        /// </summary>
        public BackEndDB _db = new BackEndDB();

        /// <summary>
        /// Returns the names of the groups whose members list holds userId, skipping trashed
        /// groups. Gives an empty list when none match and null when the query throws, so callers
        /// get null instead of an exception.
        /// </summary>
        private List<string> GetUserGroups(string userId)
        {
            var userGroups = new List<string>();

            try
            {
                // The trashed != true test also keeps groups whose flag is unset, and Project
                // pulls only the name field from each match.
                userGroups = _db.GroupsCollection.Find(x => x.members.Contains(userId) && x.trashed != true).Project(g => g.name).ToList();
            }
            catch (Exception)
            {
                return null;
            }

            return userGroups;
        }



        /// <summary>
        /// Lists the members of one project together with their Identity profile, first role name
        /// and group names. It runs synchronously inside Task.Run and blocks on each lookup, so it
        /// makes one user lookup and one group query per member.
        /// </summary>
        public async Task<ApiResponse> GetUsers(string projectId, ApplicationUserManager UserManager)
        {

            return await Task.Run(() =>
            {
                var project = _db.ProjectsCollection.Find(x => x._id == projectId).FirstOrDefault();
                if (project == null)
                    return new ApiResponse { statusCode = Status.Failed, message = "Project not found" };

                var users = project.users;
                var data = new List<object>();

                foreach (var user in users)
                {
                    // Get AppUser by id
                    var curUser = UserManager.FindByIdAsync(user.id_user).Result;
                    
                    // Members whose id no longer resolves to an Identity user are dropped instead
                    // of failing the whole list; a project with three members, one of them
                    // deleted, returns two entries.
                    if (curUser == null)
                    {
                        continue;
                    }

                    // This may be null if the group query threw, and it is passed into the
                    // response unchanged.
                    var GroupArray = GetUserGroups(user.id_user);
                    // Only the first Identity role is reported, and a user with no roles gets a
                    // null role.
                    var UserRole = curUser.Roles?.FirstOrDefault()?.Name;
                    // Timestamps, availability and createdBy come from the project membership
                    // record, while names, email and image come from the Identity user.
                    var item = new
                    {
                        updatedAt = user.updatedAt,
                        createdAt = user.createdAt,
                        _id = user.id_user,
                        userAvailable = user.user_available,
                        createdBy = user.createdBy,
                        firstname = curUser.FirstName,
                        lastname = curUser.LastName,
                        email = curUser.EmailAddress,
                        img = curUser.img,
                        role = UserRole,
                        GroupArray
                    };
                    data.Add(item);
                }
                return new ApiResponse
                {
                    statusCode = Status.Success,
                    output = new
                    {
                        usersProject = data
                    }
                };
            });
        }

        /// <summary>
        /// Returns the profile of the fixed account named by the UserGeneral app setting rather
        /// than the caller, in the same shape as CurrentUser but without img and role.
        /// </summary>
        public async Task<ApiResponse> TestCurrentUser(ApplicationUserManager UserManager)
        {
            return await Task.Run(() =>
            {
                var generaluser = ConfigurationManager.AppSettings["UserGeneral"];
                var user = UserManager.FindByNameAsync(generaluser).Result;

                var CurrentUser = new
                {
                    _id = user.Id,
                    firstname = user.FirstName,
                    lastname = user.LastName,
                    email = user.EmailAddress,
                    fullname = user.FirstName + " " + user.LastName,
                    emailconfirmed = user.EmailAddressConfirmed
                };

                return new ApiResponse
                {
                    statusCode = Status.Success,
                    output = new
                    {
                        User = CurrentUser
                    }
                };
            });
        }

        /// <summary>
        /// Looks the user up by user name, not by id or email, and reports the first Identity role
        /// as in GetUsers.
        /// </summary>
        public async Task<ApiResponse> CurrentUser(ApplicationUserManager UserManager, string User)
        {
            return await Task.Run(() =>
            {

                var user = UserManager.FindByNameAsync(User).Result;
                var UserRole = user.Roles?.FirstOrDefault()?.Name;
                var CurrentUser = new
                {
                    _id = user.Id,
                    firstname = user.FirstName,
                    lastname = user.LastName,
                    email = user.EmailAddress,
                    fullname = user.FirstName + " " + user.LastName,
                    emailconfirmed = user.EmailAddressConfirmed,
                    img = user.img,
                    role = UserRole
                };

                return new ApiResponse
                {
                    statusCode = Status.Success,
                    output = new
                    {
                        User = CurrentUser
                    }
                };
            });
        }

        /// <summary>
        /// Returns one member of a project. Both the project and the membership entry must exist
        /// before the Identity user is loaded. The role here comes from the project membership
        /// record, not from Identity roles as in GetUsers and CurrentUser, so the two can differ.
        /// </summary>
        public async Task<ApiResponse> GetProjectUser(string ProjectID, string userID,ApplicationUserManager UserManager)
        {
            var responseObj = new ApiResponse();
            var Project = _db.ProjectsCollection.Find(x => x._id == ProjectID).FirstOrDefault();
            if (Project == null)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Failed;
                responseObj.message = "Project not found";

                return responseObj;
            }

            var projectUser = Project.users.FirstOrDefault(x=>x.id_user == userID);
            if (projectUser == null)
                return new ApiResponse { statusCode = Status.Failed, message = "Project user not found" };

            var user = await UserManager.FindByIdAsync(userID);

            var result = new {
                updatedAt = projectUser.updatedAt,
                createdAt = projectUser.createdAt,
                projectID = ProjectID,
                id_user = projectUser.id_user,
                createdBy = projectUser.createdBy,
                firstname = user.FirstName,
                lastname = user.LastName,
                email = user.EmailAddress,
                role = projectUser.role,
                img=user.img
            };
            responseObj = new ApiResponse();
            responseObj.statusCode = Status.Success;
            responseObj.output = new
            {
                project_User = result
            };

            return responseObj;
        }

        /// <summary>
        /// Resolves the login name to a local account and tries Active Directory when LDAP is on,
        /// then signs in through SignInManager. Each rejection before the password check returns
        /// Status.Failed with a message. Once PasswordSignInAsync has run, statusCode is Success
        /// and the real outcome (for example Success, LockedOut or Failure) is in output.result, so
        /// callers must read that value.
        /// </summary>
        public async Task<ApiResponse> Login(LoginViewModel model, string returnUrl, ApplicationUserManager UserManager,
            bool LDAP, ApplicationSignInManager SignInManager, string ClientIp)
        {
            var responseObj = new ApiResponse();
            var LDAPLoginSuccess = false;
            // Email is preferred when it is given, otherwise UserName is used. The same string is
            // tried first as an email and then as a user name, so either form can be typed.
            var AppUser = UserManager.FindByEmail(!string.IsNullOrEmpty(model.Email)?model.Email:model.UserName);
            if(AppUser == null)
             AppUser = UserManager.FindByName(!string.IsNullOrEmpty(model.Email) ? model.Email : model.UserName);

            // The directory branch runs when LDAP is on and the account is either unknown locally
            // or flagged ISRegisterInAD. A local account without the flag skips the branch and
            // uses only its local password.
            if ((AppUser == null || AppUser.ISRegisterInAD) && LDAP)
            {
                LogHelper.Log(LogTarget.File, "check user is in ldap");

                // Both settings are checked before contacting the directory: a new user must join
                // the chatbot's project, and the lookup needs the AD settings.
                var chatBotId = _installerConfigService.getChatBotId();
                if (string.IsNullOrEmpty(chatBotId))
                {
                    responseObj = new ApiResponse();
                    responseObj.statusCode = Status.Failed;
                    responseObj.message = "the chatBotId is Empty.please contact administrator to check installation configuration.";
                    return responseObj;
                }
                var ADSettings = _installerConfigService.getActiveDirectorySettings();
                if (ADSettings == null)
                {
                    responseObj = new ApiResponse();
                    responseObj.statusCode = Status.Failed;
                    responseObj.message = "Please contact administrator to setup Active Directory Settings";
                    return responseObj;
                }

                LdapUserPrincipalManger PrincipalManger = new LdapUserPrincipalManger(ADSettings);

                LogHelper.Log(LogTarget.File, "check user IsAuthenticated in ldap");

                // Directory lookups use model.UserName only, even when the local lookup used
                // Email. If the name is not in the directory, the branch ends with
                // LDAPLoginSuccess still false and the checks below decide the outcome.
                var LdapUser = PrincipalManger.GetAUser(model.UserName);
                if (LdapUser != null)
                {
                    LDAPLoginSuccess = PrincipalManger.IsAuthenticated(model.UserName, model.Password);
                    if (!LDAPLoginSuccess)
                    {
                        LogHelper.Log(LogTarget.File, "Invalid login attempt.");
                        responseObj = new ApiResponse();
                        responseObj.statusCode = Status.Failed;
                        responseObj.message = "Invalid login attempt";
                        return responseObj;
                    }
                    LogHelper.Log(LogTarget.File, "check user GetRole in ldap");

                    // A null role means the directory account maps to none of the app's roles, so
                    // the user is rejected before any local account is touched.
                    var role = PrincipalManger.GetRole(model.UserName);
                    if (role == null)
                    {
                        responseObj = new ApiResponse();
                        responseObj.statusCode = Status.Failed;
                        responseObj.message = "Invalid Role.Contact With Admin to add your Account in Your Group";
                        return responseObj;
                    }
                    LogHelper.Log(LogTarget.File, "ldap User role:" + role);
                    var UserEmail = PrincipalManger.GetUserEmail(model.UserName);
                    LogHelper.Log(LogTarget.File, "ldap UserEmail Is ::" + UserEmail);
                    // An email address is required here because a new local account is created
                    // with it.
                    if (string.IsNullOrEmpty(UserEmail))
                    {
                        LogHelper.Log(LogTarget.File, "ldap UserEmail Is null. ");
                        responseObj = new ApiResponse();
                        responseObj.statusCode = Status.Failed;
                        responseObj.message = "this user hasn't email adrress .please conntect admin to provide email address to your account";
                        return responseObj;
                    }

                    LogHelper.Log(LogTarget.File, "ldap UserEmail Is ::" + UserEmail);

                    try
                    {
                        var FirstName = PrincipalManger.GetUserFirstName(model.UserName);
                        var LastName = PrincipalManger.GetUserSecoundName(model.UserName);

                        // New users are registered and existing ones refreshed. Both store
                        // model.Password as the local password, which is what lets the
                        // PasswordSignInAsync call below accept the same credentials.
                        if (AppUser == null)
                            AppUser = await RegisterLDAPUserInProject(model.UserName, UserEmail, FirstName, LastName
                                , model.Password, role, chatBotId, UserManager);
                        else
                            AppUser = await UpdateLDAPUserInProject(AppUser.Id ,model.UserName, UserEmail, FirstName, LastName
                                , model.Password, role, chatBotId, UserManager);
                        // Null means Identity rejected the create or update. The errors go only to
                        // the log, and the response carries the submitted model without a message.
                        if (AppUser == null)
                        {
                            responseObj = new ApiResponse();
                            responseObj.statusCode = Status.Failed;
                            responseObj.output = new
                            {
                                model = model
                            };
                            return responseObj;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and rethrown unchanged, so the caller sees the
                        // original failure.
                        LogHelper.Log(LogTarget.File, "ldap currentLdap Userexption" + ex.Message);
                        throw;
                    }
                }
            }

            var result = SignInStatus.Failure;
            // This is reached when a directory-backed account could not be confirmed in AD, for
            // example because its name is no longer there. The local password is not tried. With
            // LDAP off, the same account falls through to the local password check.
            if (!LDAPLoginSuccess && LDAP && AppUser != null && AppUser.ISRegisterInAD )
            {
                // The audit record stores the typed email and client IP with an empty userId,
                // since no identity was confirmed.
                AuditLog ua = new AuditLog();
                ua.eventType = "Login";
                ua.date = DateTime.UtcNow;
                ua.userId = "";
                ua.email = model.Email;
                ua.userIP = ClientIp;
                ua.eventStatus = "fail";
                LogHelper.Log(LogTarget.MongoDB, ua);

                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Failed;
                responseObj.message = "Invalid login attempt";
                return responseObj;
            }
            // After a directory login the local password has just been set to this same value, so
            // this check normally passes unless the account is locked out.
            if (LDAPLoginSuccess)
            {
                // This counts login failures towards account lockout
                result = await SignInManager.PasswordSignInAsync(AppUser.UserName, model.Password, model.RememberMe, shouldLockout: true);
            }
            else
            {
                // With LDAP off, or when the directory had no such name and there is no local
                // account, the attempt ends here and is audited.
                if (AppUser == null)
                {
                    AuditLog ua = new AuditLog();
                    ua.eventType = "Login";
                    ua.date = DateTime.UtcNow;
                    ua.userId = "";
                    ua.email = model.Email;
                    ua.userIP = ClientIp;
                    ua.eventStatus = "fail";
                    LogHelper.Log(LogTarget.MongoDB, ua);

                    responseObj = new ApiResponse();

                    responseObj.statusCode = Status.Failed;
                    responseObj.message = "Invalid login attempt";
                    return responseObj;
                }
                // This counts login failures towards account lockout

                result = await SignInManager.PasswordSignInAsync(AppUser.UserName, model.Password, model.RememberMe, shouldLockout: true);
            }

            // AppUser is non-null on every path that reaches this point.
            responseObj = new ApiResponse();

            responseObj.statusCode = Status.Success;
            responseObj.output = new
            {
                result = result,
                userID = AppUser.Id,
            };

            return responseObj;
        }

        /// <summary>
        /// Creates a local Identity user for a directory account, using UserName in place of any
        /// empty email or name, and marks it directory-backed and confirmed. On success it joins
        /// the chatbot's project; on failure it logs each error and returns null.
        /// </summary>
        private async Task<ApplicationUser> RegisterLDAPUserInProject(string UserName, string Email, string firstName,
            string lastName, string Password, string role, string chatbotId
            , ApplicationUserManager UserManager)
        {
            var user = new ApplicationUser
            {
                UserName = UserName,
                EmailAddress = string.IsNullOrEmpty(Email) ? UserName : Email,
                FirstName = string.IsNullOrEmpty(firstName) ? UserName : firstName,
                LastName = string.IsNullOrEmpty(lastName) ? UserName : lastName,
                ISRegisterInAD = true,
                EmailAddressConfirmed = true
            };

            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:" + user.UserName);
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:" + user.EmailAddress);
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:" + user.FirstName);
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:" + user.LastName);
            // Replacing the validator on the manager passed in lets directory passwords of four or
            // more characters through with no character rules. The setting stays on that manager
            // instance for any later call that uses it.
            UserManager.PasswordValidator = new PasswordValidator
            {
                RequiredLength = 4,
                RequireNonLetterOrDigit = false,
                RequireDigit = false,
                RequireLowercase = false,
                RequireUppercase = false,
            };
            var result = await UserManager.CreateAsync(user, Password);
            if (result.Succeeded)
            {
                LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:result.Succeeded" + user);

                // This is a synchronous call that writes the project membership and adds the
                // Identity role before the user is returned.
                AddUserToChatBotProject(chatbotId, role, user.Id, UserManager);

                return user;
            }
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:result.false");

            foreach (var error in result.Errors)
            {
                LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :RegisterLDAPUserInProject:error" + error);
            }
            return null;
        }

        /// <summary>
        /// Refreshes an existing directory-backed user. It copies the directory user name and
        /// email, keeps the current names when the directory gives empty ones, then resets the
        /// password and syncs the role.
        /// </summary>
        private async Task<ApplicationUser> UpdateLDAPUserInProject(string userId,string UserName, string Email, string firstName,
            string lastName, string password, string role, string chatbotId
            , ApplicationUserManager UserManager)
        {
            var user =await UserManager.FindByIdAsync(userId);

            user.UserName = UserName;
            user.EmailAddress = string.IsNullOrEmpty(Email) ? UserName : Email;
            // Unlike RegisterLDAPUserInProject, empty directory names keep the stored values
            // instead of falling back to UserName.
            user.FirstName = string.IsNullOrEmpty(firstName) ? user.FirstName : firstName;
            user.LastName = string.IsNullOrEmpty(lastName) ? user.LastName : lastName;

            user.EmailAddressConfirmed = true;
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :UpdateLDAPUserInProject:" + user.UserName);
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :UpdateLDAPUserInProject:" + user.EmailAddress);
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :UpdateLDAPUserInProject:" + user.FirstName);
            LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :UpdateLDAPUserInProject:" + user.LastName);

            UserManager.PasswordValidator = new PasswordValidator
            {
                RequiredLength = 4,
                RequireNonLetterOrDigit = false,
                RequireDigit = false,
                RequireLowercase = false,
                RequireUppercase = false,
            };
            var result = await UserManager.UpdateAsync(user);
            if (result.Succeeded)
            {
                LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :UpdateLDAPUserInProject:result.Succeeded" + user);

                //Update Password
                var token = await UserManager.GeneratePasswordResetTokenAsync(userId);
                // A reset token is generated and used at once, so the stored password is replaced
                // without knowing the old one and the local password matches the directory
                // password.
                result = await UserManager.ResetPasswordAsync(userId, token,password);
                if (result.Succeeded)
                {
                    LogHelper.Log(LogTarget.File, "ldap currentLdapUser update Password :UpdateLDAPUserInProject:result.Succeeded" + user);

                    // The role is synced only if the password reset succeeded.
                    var isInRole = await UserManager.IsInRoleAsync(userId, role);
                    if (!isInRole)
                    {
                        // Only the first existing role is removed. With no roles, result still
                        // holds the successful reset, so the new role is added anyway; a user with
                        // no roles and directory role R ends with role R.
                        if (user.Roles.Count > 0)
                            result = await UserManager.RemoveFromRoleAsync(userId, user.Roles.First().Name);
                        if (result.Succeeded)
                        {
                            LogHelper.Log(LogTarget.File, "ldap currentLdapUser update Password:RemoveFromRoleAsync :UpdateLDAPUserInProject:result.Succeeded" + user);
                            result = await UserManager.AddToRoleAsync(userId, role);
                        }
                    }
                }
                    //Add to role
                    AddUserToChatBotProject(chatbotId,role,userId,UserManager);

                // The user is returned and project membership is added whenever UpdateAsync
                // succeeded, even if the password reset or role change did not; those outcomes
                // show only in the log.
                return user;
            }
            if (!result.Succeeded)
            {
                foreach (var error in result.Errors)
                {
                    LogHelper.Log(LogTarget.File, "ldap currentLdapUser  :UpdateLDAPUserInProject:error" + error);
                }
            }
            // Null tells Login that the update step failed.
            return null;
        }
        /// <summary>
        /// Adds userId to the users of the project whose chatbotId matches, then gives the user the
        /// Identity role. If the user is already a member, it returns early without touching roles.
        /// </summary>
        private void AddUserToChatBotProject(string chatbotId,string role,string userId
            , ApplicationUserManager UserManager)
        {
            var _project = _db.ProjectsCollection.Find(x => x.chatbotId == chatbotId).FirstOrDefault();

            // A missing users list is created so that the first member can be added.
            if (_project.users != null)
                if (_project.users.Exists(x=>x.id_user == userId))
                    return;
            if (_project.users == null)
                _project.users = new List<ProjectUser>();

            // Timestamps use local time from DateTime.Now, while the audit records in Login use
            // UTC.
            _project.users.Add(new ProjectUser
            {
                createdAt = DateTime.Now,
                updatedAt = DateTime.Now,
                role = role,
                id_user = userId
            });
            // The whole users array is written back with Set rather than pushing one element, so
            // the stored list becomes the one read at the start of this method plus the new entry.
            var projectUpdate = Builders<BackEndTemplate.Models.Project>.Update
            .Set(x => x.users, _project.users);
            _db.ProjectsCollection.UpdateOne(x => x._id == _project._id, projectUpdate);
            // The role is added after the Mongo write, and its IdentityResult is not checked, so
            // the membership stays stored whatever the role assignment returns.
            UserManager.AddToRole(userId, role);
        }

    }
}
