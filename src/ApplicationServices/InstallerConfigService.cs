/*
 * Reads and writes per-host installer settings in a MongoDB collection, keyed by the host name of
 * the current HTTP request. Every method except AddNewInstallerConfig takes that key from
 * HttpContext, so those methods work only while a request is being handled. When no document
 * matches, readers fall back to an empty string, false or null.
 */
using BackEndTemplate.App_Start;
using BackEndTemplate.Models;
using System.Linq;
using System.Web;
using MongoDB.Driver;

namespace BackEndTemplate.ApplicationServices
{
    public class InstallerConfigService
    {
        /// <summary>
        /// One BackEndDB per service instance, created in the constructor and used for every query.
        /// </summary>
        private BackEndDB _db;

        public InstallerConfigService()
        {
            _db = new BackEndDB();
        }

        /// <summary>
        /// Returns the host of the current request URL without scheme or port, for example
        /// "app.example.com"; outside a request HttpContext.Current is null and this throws.
        /// </summary>
        public string getCurrentDomain()
        {
            
            return HttpContext.Current.Request.Url.Host;
        }

        public bool domainIsConfiged()
        {
            string domain = getCurrentDomain();
            // Any count above zero means configured, so several documents for one host still read
            // as true.
            var result = _db.InstallerConfigCollection.CountDocuments(i => i.domain == domain) > 0;
            return result;
        }

        public string getChatBotId()
        {
            string domain = getCurrentDomain();
            // With several documents for one host, FirstOrDefault takes whichever the server
            // returns first.
            var installerConfig = _db.InstallerConfigCollection.Find(i => i.domain == domain).FirstOrDefault();
            return installerConfig != null ? installerConfig.chatBotId : "";
        }

        public bool AddNewInstallerConfig(InstallerConfigModel model)
        {
            // Check then insert: returns true only when no document had this domain and the model
            // was inserted; an existing domain leaves the collection unchanged and returns false.
            var result = _db.InstallerConfigCollection.CountDocuments(i => i.domain == model.domain) > 0;
            if (!result)
                _db.InstallerConfigCollection.InsertOne(model);
            return !result;
        }

        public bool IsUseLDAP()
        {
            string domain = getCurrentDomain();
            var installerConfig = _db.InstallerConfigCollection.Find(i => i.domain == domain).FirstOrDefault();
            return installerConfig != null ? installerConfig.useLdap : false;
        }

        public ActiveDirectorySettings getActiveDirectorySettings()
        {
            string domain = getCurrentDomain();
            var installerConfig = _db.InstallerConfigCollection.Find(i => i.domain == domain).FirstOrDefault();
            return installerConfig != null ? installerConfig.ADSettings : null;
        }

        public bool setActiveDirectorySettings(ActiveDirectorySettings ADSettings)
        {
            string domain = getCurrentDomain();
            var installerConfig = _db.InstallerConfigCollection.Find(i => i.domain == domain).FirstOrDefault();

            // Replaces the whole ADSettings subdocument rather than individual fields.
            UpdateDefinition<InstallerConfigModel> updateAction = Builders<InstallerConfigModel>.Update.Set(x => x.ADSettings, ADSettings);

            var updateResult = _db.InstallerConfigCollection.UpdateOne(i => i.domain == domain, updateAction);
            // Uses MatchedCount rather than ModifiedCount, so saving identical settings still
            // returns true; a host with no document returns false and nothing is inserted.
            return updateResult.IsAcknowledged && updateResult.MatchedCount > 0;
        }
    }
}
