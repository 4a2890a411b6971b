using Microsoft.AspNetCore.Identity;

namespace Mdm.DatabaseProvider.Data;
// Add profile data for application users by adding properties to this class
public class PlatformUser : IdentityUser
{
}
