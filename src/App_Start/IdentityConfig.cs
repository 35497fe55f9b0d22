/*
 * Builds the user manager on a MongoDB user store given "Mongo". Create makes a new store and
 * manager on each call. The sign-in manager works through that user manager.
 */
using AspNet.Identity.MongoDB;
using BackEndTemplate.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;

namespace BackEndTemplate
{
    public class ApplicationUserManager : UserManager<ApplicationUser>
    {
        public ApplicationUserManager(UserStore<ApplicationUser> store)
            : base(store)
        {
        }

        public static ApplicationUserManager Create()
        {
            return new ApplicationUserManager(new UserStore<ApplicationUser>("Mongo"));
        }
    }

    public class ApplicationSignInManager : SignInManager<ApplicationUser, string>
    {
        public ApplicationSignInManager(ApplicationUserManager userManager)
            : base(userManager)
        {
        }
    }
}
