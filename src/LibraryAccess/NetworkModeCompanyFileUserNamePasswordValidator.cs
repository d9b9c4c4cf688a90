using System.IdentityModel.Selectors;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    public class NetworkModeCompanyFileUserNamePasswordValidator : UserNamePasswordValidator
    {
        /// <summary>
        /// Every credential is accepted, and the user name and password still become claims through
        /// NetworkModeAuthorizationPolicy.
        /// </summary>
        public override void Validate(string userName, string password)
        {
            // No-op as library access is not restricted.
            return;
        }
    }
}
