/*
 * Keeps the base class's user name validation and policies and appends one
 * NetworkModeAuthorizationPolicy built from the same user name and password.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    /// <summary>
    ///     Custom authenticator that will create principal with claims for Network access.
    /// </summary>
    public class NetworkModeCustomUserNameSecurityTokenAuthenticator : CustomUserNameSecurityTokenAuthenticator
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="validator"></param>
        public NetworkModeCustomUserNameSecurityTokenAuthenticator(UserNamePasswordValidator validator)
            : base(validator)
        {   
        }

        protected override ReadOnlyCollection<IAuthorizationPolicy> ValidateUserNamePasswordCore(string userName, string password)
        {
            // The base call runs the supplied validator first, so a rejected pair throws before
            // any policy is built. The new policy follows the base policies, and an empty user
            // name makes its constructor throw.
            var policies = new List<IAuthorizationPolicy>(base.ValidateUserNamePasswordCore(userName, password))
            {
                new NetworkModeAuthorizationPolicy(userName, password)
            };
            return policies.AsReadOnly();
        }
    }
}
