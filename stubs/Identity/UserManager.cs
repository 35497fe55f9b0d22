// Stand-in for Microsoft.AspNet.Identity (ASP.NET Identity 2, not served here): the user manager,
// its password validator and IdentityResult, with only the members that BackEndTemplate calls.
// Passwords are hashed with PBKDF2; a reset token is bound to the user's id and security stamp,
// so it serves that user alone and only until the password changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AspNet.Identity.MongoDB;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public static readonly IdentityResult Success = new IdentityResult();

        public IdentityResult(params string[] errors)
        {
            Errors = errors;
        }

        /// <summary>
        /// In this stub a result succeeds when its error list is empty, so the validator's result
        /// with no errors succeeds. The real constructor marks any result it builds as failed, and
        /// only Success succeeds.
        /// </summary>
        public bool Succeeded { get { return !Errors.Any(); } }
        public IEnumerable<string> Errors { get; private set; }
    }

    public class PasswordValidator
    {
        public int RequiredLength { get; set; }
        public bool RequireNonLetterOrDigit { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireUppercase { get; set; }

        public IdentityResult Validate(string password)
        {
            password = password ?? "";
            var errors = new List<string>();
            if (password.Length < RequiredLength)
                errors.Add("Passwords must be at least " + RequiredLength + " characters.");
            if (RequireNonLetterOrDigit && password.All(char.IsLetterOrDigit))
                errors.Add("Passwords must have at least one non letter or digit character.");
            if (RequireDigit && !password.Any(char.IsDigit))
                errors.Add("Passwords must have at least one digit ('0'-'9').");
            if (RequireLowercase && !password.Any(char.IsLower))
                errors.Add("Passwords must have at least one lowercase ('a'-'z').");
            if (RequireUppercase && !password.Any(char.IsUpper))
                errors.Add("Passwords must have at least one uppercase ('A'-'Z').");
            return new IdentityResult(errors.ToArray());
        }
    }

    public class UserManager<TUser> where TUser : IdentityUser
    {
        private readonly UserStore<TUser> _store;

        public UserManager(UserStore<TUser> store)
        {
            _store = store;
        }

        public PasswordValidator PasswordValidator { get; set; } = new PasswordValidator { RequiredLength = 6 };

        public Task<TUser> FindByIdAsync(string userId)
        {
            return _store.FindByIdAsync(userId);
        }

        public Task<TUser> FindByNameAsync(string userName)
        {
            return _store.FindByNameAsync(userName);
        }

        public TUser FindByEmail(string email)
        {
            return _store.FindByEmailAsync(email).Result;
        }

        public TUser FindByName(string userName)
        {
            return _store.FindByNameAsync(userName).Result;
        }

        public async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            var result = PasswordValidator.Validate(password);
            if (!result.Succeeded)
                return result;
            if (await _store.FindByNameAsync(user.UserName).ConfigureAwait(false) != null)
                return new IdentityResult("Name " + user.UserName + " is already taken.");
            SetPassword(user, password);
            await _store.CreateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public async Task<IdentityResult> UpdateAsync(TUser user)
        {
            // This always succeeds here. The real UpdateAsync first runs the user validator and
            // returns its errors.
            await _store.UpdateAsync(user).ConfigureAwait(false);
            return IdentityResult.Success;
        }

        public async Task<string> GeneratePasswordResetTokenAsync(string userId)
        {
            return ResetToken(await FindRequiredAsync(userId).ConfigureAwait(false));
        }

        public async Task<IdentityResult> ResetPasswordAsync(string userId, string token, string newPassword)
        {
            var user = await FindRequiredAsync(userId).ConfigureAwait(false);
            if (token != ResetToken(user))
                return new IdentityResult("Invalid token.");
            var result = PasswordValidator.Validate(newPassword);
            if (!result.Succeeded)
                return result;
            SetPassword(user, newPassword);
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        public async Task<bool> IsInRoleAsync(string userId, string role)
        {
            return (await FindRequiredAsync(userId).ConfigureAwait(false)).Roles.Exists(r => r.Name == role);
        }

        public async Task<IdentityResult> AddToRoleAsync(string userId, string role)
        {
            var user = await FindRequiredAsync(userId).ConfigureAwait(false);
            if (user.Roles.Exists(r => r.Name == role))
                return new IdentityResult("User already in role.");
            user.Roles.Add(new IdentityUserRole { Name = role });
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        public async Task<IdentityResult> RemoveFromRoleAsync(string userId, string role)
        {
            var user = await FindRequiredAsync(userId).ConfigureAwait(false);
            if (user.Roles.RemoveAll(r => r.Name == role) == 0)
                return new IdentityResult("User is not in role.");
            return await UpdateAsync(user).ConfigureAwait(false);
        }

        public IdentityResult AddToRole(string userId, string role)
        {
            return AddToRoleAsync(userId, role).Result;
        }

        public IList<string> GetRoles(string userId)
        {
            return FindRequiredAsync(userId).Result.Roles.Select(r => r.Name).ToList();
        }

        public bool CheckPassword(TUser user, string password)
        {
            if (user.PasswordHash == null || password == null)
                return false;
            // The stored value is 16 salt bytes followed by 32 key bytes. Real ASP.NET Identity
            // hashes start with a format byte, so hashes made by the real library fail this check.
            var stored = Convert.FromBase64String(user.PasswordHash);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, stored.Take(16).ToArray(), 1000))
                return pbkdf2.GetBytes(32).SequenceEqual(stored.Skip(16));
        }

        private async Task<TUser> FindRequiredAsync(string userId)
        {
            var user = await _store.FindByIdAsync(userId).ConfigureAwait(false);
            if (user == null)
                throw new InvalidOperationException("UserId not found.");
            return user;
        }

        private static void SetPassword(TUser user, string password)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, 16, 1000))
                user.PasswordHash = Convert.ToBase64String(pbkdf2.Salt.Concat(pbkdf2.GetBytes(32)).ToArray());
            user.SecurityStamp = Guid.NewGuid().ToString();
        }

        private static string ResetToken(TUser user)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(user.SecurityStamp ?? "")))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("ResetPassword:" + user.Id)));
        }
    }
}
