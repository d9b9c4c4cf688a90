using System.IdentityModel.Selectors;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    public class NetworkModeServiceCredentials : ServiceCredentials
    {
        public NetworkModeServiceCredentials()
            : base()
        {
        }

        private NetworkModeServiceCredentials(ServiceCredentials clone) : base(clone)
        {
        }

        protected override ServiceCredentials CloneCore()
        {
            return new NetworkModeServiceCredentials(this);
        }

        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            if (UserNameAuthentication.UserNamePasswordValidationMode == UserNamePasswordValidationMode.Custom)
            {
                return new NetworkModeServiceCredentialsSecurityTokenManager(this);
            }

            return base.CreateSecurityTokenManager();
        }
    }
}
