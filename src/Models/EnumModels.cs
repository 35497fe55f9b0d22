/*
 * Shared enums for API response outcomes, project membership roles and Active Directory identity
 * kinds.
 */
namespace BackEndTemplate.Models
{
    public enum Status
    {
        Unauthorized = -2,
        Error = -1,
        Failed = 0,
        Success = 1,
        InvaildInput = 2,
        InvaildToken = 401
    }
    /// <summary>
    /// AddProject and GetUserProjects store and compare these names as strings, so renaming a
    /// member changes stored data.
    /// </summary>
    public enum ProjectRoles
    {
        owner,         // 0
        admin,   // 1
        agent       // 2
    }
    public enum ActiveDirectoryIdentityType
    {
        SamAccountName,
        Name,
        UserPrincipalName,
        DistinguishedName
    }

}
