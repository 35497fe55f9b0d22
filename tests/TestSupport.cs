using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using BackEndTemplate.Models;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share one MongoDB stand-in and one directory, and some empty collections they read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEndTemplate.Tests
{
    static class TestSupport
    {
        static TestSupport()
        {
            // Mono's System.Web, once loaded, reads settings through a web configuration system
            // that finds no file outside a web host: the tests go on reading their App.config.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var appConfig = configSystem.GetValue(null);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            configSystem.SetValue(null, appConfig);
            // The program's own start: routes and the per-request user manager.
            typeof(MvcApplication).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new MvcApplication(), null);
            var ldapadd = Process.Start(new ProcessStartInfo("ldapadd", "-c -x -H ldap://127.0.0.1:3890 -D CN=admin,DC=example,DC=com -w secret -f directory.ldif")
            { UseShellExecute = false, RedirectStandardOutput = true });
            ldapadd.StandardOutput.ReadToEnd();
            ldapadd.WaitForExit();
        }

        /// <summary>
        /// Puts the test inside a request for the url, as ASP.NET does for each request.
        /// </summary>
        public static HttpContextBase Request(string url = "http://localhost/")
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(new StringWriter()));
            return new HttpContextWrapper(HttpContext.Current);
        }

        public static T Controller<T>() where T : Controller, new()
        {
            var controller = new T();
            var context = Request();
            var routeData = new RouteData();
            controller.ControllerContext = new ControllerContext(context, routeData, controller);
            controller.Url = new UrlHelper(new RequestContext(context, routeData), RouteTable.Routes);
            return controller;
        }

        public static JToken Json(object data)
        {
            return JToken.FromObject(data is JsonResult result ? result.Data : data);
        }

        public static ApplicationUser NewUser(string userName = null)
        {
            userName = userName ?? "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = new ApplicationUser { UserName = userName, EmailAddress = userName + "@example.org", FirstName = "Ann", LastName = "Lee" };
            Assert.True(ApplicationUserManager.Create().CreateAsync(user, "secret1").Result.Succeeded);
            return user;
        }

        /// <summary>
        /// The settings of the directory that directory.ldif fills.
        /// </summary>
        public static ActiveDirectorySettings DirectorySettings(ActiveDirectoryIdentityType identityType = ActiveDirectoryIdentityType.SamAccountName)
        {
            return new ActiveDirectorySettings
            {
                dnSearchBase = "DC=example,DC=com",
                userSearchBase = "OU=Users,DC=example,DC=com",
                groupDnSearchBase = "OU=Groups,DC=example,DC=com",
                adminGroupName = "Admins",
                agentGroupName = "Agents",
                supervisorGroupName = "Supervisors",
                userIdentityType = identityType
            };
        }

        /// <summary>
        /// What aiosmtpd has printed of the mails it took, once it holds the text.
        /// </summary>
        public static string MailFor(string text)
        {
            var log = Path.Combine(Environment.GetEnvironmentVariable("RUN_DIR"), "mail.log");
            for (var i = 0; i < 50 && !File.ReadAllText(log).Contains(text); i++)
                Thread.Sleep(100);
            return File.ReadAllText(log);
        }
    }
}
