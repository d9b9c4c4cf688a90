/*
 * For user name tokens, returns a NetworkModeCustomUserNameSecurityTokenAuthenticator built on the
 * configured custom validator. Every other token type gets the default authenticator.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    public class NetworkModeServiceCredentialsSecurityTokenManager : ServiceCredentialsSecurityTokenManager
    {
        public NetworkModeServiceCredentialsSecurityTokenManager(ServiceCredentials parent) : base(parent)
        {
        }

        public override SecurityTokenAuthenticator CreateSecurityTokenAuthenticator(SecurityTokenRequirement tokenRequirement, out SecurityTokenResolver outOfBandTokenResolver)
        {
            if (tokenRequirement.TokenType == SecurityTokenTypes.UserName)
            {
                // User name tokens need no out-of-band resolver, but the out parameter must still
                // be assigned.
                outOfBandTokenResolver = null;

                // When the parent credentials have no custom validator,
                // NetworkModeCompanyFileUserNamePasswordValidator is used instead.
                var validator = ServiceCredentials.UserNameAuthentication.CustomUserNamePasswordValidator ??
                                new NetworkModeCompanyFileUserNamePasswordValidator();

                return new NetworkModeCustomUserNameSecurityTokenAuthenticator(validator);
            }

            return base.CreateSecurityTokenAuthenticator(tokenRequirement, out outOfBandTokenResolver);
        }
    }
}
