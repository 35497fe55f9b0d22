using AspNet.Identity.MongoDB;

namespace BackEndTemplate.Models
{
    /// <summary>
    /// An account of the program; ISRegisterInAD marks one that signs in through the directory.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string img { get; set; }
        public bool ISRegisterInAD { get; set; }
    }
}
