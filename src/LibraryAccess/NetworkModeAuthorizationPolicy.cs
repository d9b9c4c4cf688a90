/*
 * Rewrites the caller's identity during WCF claim evaluation. It finds the GenericIdentity whose
 * name matches the user name it was built with and replaces it with a ClaimsIdentity that carries
 * user name and password claims. It then publishes that identity as the primary identity and as a
 * ClaimsPrincipal under the "Principal" property, which NetworkModeServiceAuthorizationManager
 * copies to the current thread.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Principal;
using Microsoft.IdentityModel.Claims;
using Claim = Microsoft.IdentityModel.Claims.Claim;
using ClaimsIdentity = Microsoft.IdentityModel.Claims.ClaimsIdentity;
using ClaimsPrincipal = Microsoft.IdentityModel.Claims.ClaimsPrincipal;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    public class NetworkModeAuthorizationPolicy : IAuthorizationPolicy
    {
        public NetworkModeAuthorizationPolicy(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                // A null or empty user name fails construction, so IsMatchingUserIdentity always
                // compares against a non-empty name.
                throw new ArgumentNullException("Username");
            }

            Id = Guid.NewGuid().ToString();
            Issuer = ClaimSet.System;
            Username = userName;
            Password = password;
        }

        public string Id { get; private set; }

        public ClaimSet Issuer { get; private set; }

        private string Password { get; set; }

        private string Username { get; set; }

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            // Missing identities return false and change nothing. Under the IAuthorizationPolicy
            // contract, false means the policy has not finished and may be evaluated again if
            // other policies add claims.
            if (evaluationContext.Properties.Count == 0 ||
                !evaluationContext.Properties.ContainsKey("Identities") ||
                (evaluationContext.Properties["Identities"] == null))
            {
                return false;
            }

            var identities = evaluationContext.Properties["Identities"] as List<IIdentity>;

            if (identities == null)
            {
                return false;
            }

            // Find returns the first GenericIdentity whose name equals the user name ignoring
            // case, so "USER" matches "user". Identities of other types are never matched.
            var identity = identities.Find(IsMatchingUserIdentity);

            if (identity == null)
            {
                return false;
            }

            var claimsIdentity = new ClaimsIdentity(identity);
            claimsIdentity.Claims.Add(new Claim("Username", Username));
            claimsIdentity.Claims.Add(new Claim("Password", Password));

            // The original identity is removed so that the list holds only its claims-wrapped
            // form.
            identities.Remove(identity);
            identities.Add(claimsIdentity);

            evaluationContext.Properties["PrimaryIdentity"] = claimsIdentity;
            evaluationContext.Properties["Principal"] = new ClaimsPrincipal(new[] { claimsIdentity });

            return true;
        }

        private bool IsMatchingUserIdentity(IIdentity identityMatch)
        {
            return identityMatch is GenericIdentity && string.Equals(identityMatch.Name, Username, StringComparison.OrdinalIgnoreCase);
        }
    }
}
