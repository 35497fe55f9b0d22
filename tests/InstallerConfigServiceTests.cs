/*
 * Checks that InstallerConfigService keeps one config per host name and answers only for the host
 * of the current request. It also checks that BackEndDB.GetIdByCounterName starts each new counter
 * near the current Unix time and adds one on each later call.
 */
using System;
using BackEndTemplate.App_Start;
using BackEndTemplate.ApplicationServices;
using BackEndTemplate.Models;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class InstallerConfigServiceTests
    {
        [Fact]
        public void InstallerConfigIsKeptForTheRequestsHostName()
        {
            TestSupport.Request("http://shop.test/");
            var service = new InstallerConfigService();
            Assert.True(service.AddNewInstallerConfig(new InstallerConfigModel { domain = "shop.test", chatBotId = "bot-shop", useLdap = true }));
            // A second config for the same domain is refused, so the first chatbot id stays.
            Assert.False(service.AddNewInstallerConfig(new InstallerConfigModel { domain = "shop.test", chatBotId = "other" }));
            Assert.True(service.domainIsConfiged());
            Assert.Equal("bot-shop", service.getChatBotId());
            Assert.True(service.IsUseLDAP());
            Assert.True(service.setActiveDirectorySettings(TestSupport.DirectorySettings()));
            Assert.Equal("OU=Users,DC=example,DC=com", service.getActiveDirectorySettings().userSearchBase);

            // Another host has no config, so each getter gives its empty answer: an empty string,
            // false or null.
            TestSupport.Request("http://elsewhere.test/");
            Assert.False(service.domainIsConfiged());
            Assert.Equal("", service.getChatBotId());
            Assert.False(service.IsUseLDAP());
            Assert.Null(service.getActiveDirectorySettings());
        }

        [Fact]
        public void GetIdByCounterNameSeedsEachNameWithTheTimeAndCountsOn()
        {
            var db = new BackEndDB();
            // The seconds are read before the call, and the range of plus or minus five allows for
            // the time the call takes.
            var seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var first = Guid.NewGuid().ToString();
            var id = db.GetIdByCounterName(first);
            Assert.InRange(id, seconds - 5, seconds + 5);
            // A second call on the same name gives the first value plus one. A new name starts
            // again near the current time.
            Assert.Equal(id + 1, db.GetIdByCounterName(first));
            Assert.InRange(db.GetIdByCounterName(Guid.NewGuid().ToString()), seconds - 5, seconds + 5);
        }
    }
}
