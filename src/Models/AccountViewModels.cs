/*
 * Holds the login form's fields. Only Password is required. Email is checked for address format
 * only when it is given.
 */
using System.ComponentModel.DataAnnotations;

namespace BackEndTemplate.Models
{
    public class LoginViewModel
    {
        [Display(Name = "Email")]
        [EmailAddress]
        public string Email { get; set; }

        [Display(Name = "User Name")]
        public string UserName { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }
    }
}
