// Stand-in for the AspNet.Identity.MongoDB package (not served here): the user document and a
// user store over MongoDB.Driver, with only the members that BackEndTemplate calls.
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace AspNet.Identity.MongoDB
{
    [BsonIgnoreExtraElements(Inherited = true)]
    public class IdentityUser
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; } = ObjectId.GenerateNewId().ToString();
        public string UserName { get; set; }
        public string EmailAddress { get; set; }
        public bool EmailAddressConfirmed { get; set; }
        public string PasswordHash { get; set; }
        public string SecurityStamp { get; set; }
        public List<IdentityUserRole> Roles { get; set; } = new List<IdentityUserRole>();
    }

    public class IdentityUserRole
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Keeps users in the "users" collection of the database that the connection string names;
    /// the argument is the name of a connection string in the config, or a MongoDB URL.
    /// </summary>
    public class UserStore<TUser> where TUser : IdentityUser
    {
        private readonly IMongoCollection<TUser> _users;

        public UserStore(string connectionNameOrUrl)
        {
            var setting = ConfigurationManager.ConnectionStrings[connectionNameOrUrl];
            var url = new MongoUrl(setting != null ? setting.ConnectionString : connectionNameOrUrl);
            _users = new MongoClient(url).GetDatabase(url.DatabaseName).GetCollection<TUser>("users");
        }

        public Task<TUser> FindByIdAsync(string userId)
        {
            return ObjectId.TryParse(userId, out _) ? _users.Find(u => u.Id == userId).FirstOrDefaultAsync() : Task.FromResult<TUser>(null);
        }

        public Task<TUser> FindByNameAsync(string userName)
        {
            return _users.Find(u => u.UserName == userName).FirstOrDefaultAsync();
        }

        public Task<TUser> FindByEmailAsync(string email)
        {
            return _users.Find(u => u.EmailAddress == email).FirstOrDefaultAsync();
        }

        public Task CreateAsync(TUser user)
        {
            return _users.InsertOneAsync(user);
        }

        public Task UpdateAsync(TUser user)
        {
            return _users.ReplaceOneAsync(u => u.Id == user.Id, user);
        }
    }
}
