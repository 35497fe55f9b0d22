/*
 * An empty ValidationAttribute subclass that inherits all base validation behaviour unchanged.
 */
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices;
using System.Security.Principal;
using System.Web;

namespace BackEndTemplate.App_Start
{
    public class SSOLogin: ValidationAttribute
    {
    }
}
