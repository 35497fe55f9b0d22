// Stand-in for Microsoft.AspNet.Identity.Owin and the OWIN host's per-request context (neither is
// served here): SignInManager checks the password against the store; what the program registers
// with CreatePerOwinContext is created once for each request's OWIN context, which lives in
// HttpContext.Items. OwinContext itself is Microsoft.Owin's.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AspNet.Identity.MongoDB;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity.Owin
{
    public enum SignInStatus
    {
        Success,
        LockedOut,
        RequiresVerification,
        Failure
    }

    public class SignInManager<TUser, TKey> where TUser : IdentityUser
    {
        public SignInManager(UserManager<TUser> userManager)
        {
            UserManager = userManager;
        }

        public UserManager<TUser> UserManager { get; set; }

        public async Task<SignInStatus> PasswordSignInAsync(string userName, string password, bool isPersistent, bool shouldLockout)
        {
            var user = await UserManager.FindByNameAsync(userName).ConfigureAwait(false);
            return user != null && UserManager.CheckPassword(user, password) ? SignInStatus.Success : SignInStatus.Failure;
        }
    }

    public static class OwinContextExtensions
    {
        internal static readonly List<Action<IOwinContext>> PerRequest = new List<Action<IOwinContext>>();

        /// <summary>
        /// Registers a factory whose result each request's OWIN context holds.
        /// </summary>
        public static void CreatePerOwinContext<T>(Func<T> createCallback) where T : class
        {
            PerRequest.Add(context => context.Set(typeof(T).AssemblyQualifiedName, createCallback()));
        }

        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            return context.Get<TManager>(typeof(TManager).AssemblyQualifiedName);
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            var owinContext = context.Items["owin.Environment"] as IOwinContext;
            if (owinContext == null)
            {
                owinContext = new OwinContext();
                OwinContextExtensions.PerRequest.ForEach(create => create(owinContext));
                context.Items["owin.Environment"] = owinContext;
            }
            return owinContext;
        }
    }
}
