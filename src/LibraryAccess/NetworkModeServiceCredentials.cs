/*
 * Sets up network mode on a host. ConfigureServiceHost installs these credentials with custom user
 * name validation, plugs in NetworkModeServiceAuthorizationManager and turns off WCF's own
 * principal handling. In Custom validation mode the credentials hand out the custom token manager,
 * and CloneCore keeps that true after WCF copies them.
 */
using System.IdentityModel.Selectors;
using System.ServiceModel;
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

        /// <summary>
        /// Network mode: the caller's user name and password become the call's claims principal.
        /// </summary>
        public static void ConfigureServiceHost(ServiceHostBase serviceHost)
        {
            var credentials = new NetworkModeServiceCredentials();
            credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            // Removing first leaves the new instance as the only ServiceCredentials behavior in
            // the description.
            serviceHost.Description.Behaviors.Remove<ServiceCredentials>();
            serviceHost.Description.Behaviors.Add(credentials);
            serviceHost.Authorization.ServiceAuthorizationManager = new NetworkModeServiceAuthorizationManager();
            // With None, WCF does not set the thread principal itself; the authorization manager
            // sets it from the "Principal" property instead.
            serviceHost.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.None;
        }

        protected override ServiceCredentials CloneCore()
        {
            // Without this override a clone would be a plain ServiceCredentials and would stop
            // creating the custom token manager.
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
