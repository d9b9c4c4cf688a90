// Stand-in for Windows Identity Foundation 3.5 (Microsoft.IdentityModel), which no registry
// serves: the claims types and the authorization manager that the hosts and instance
// providers call.
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using Microsoft.IdentityModel.Claims;

namespace Microsoft.IdentityModel.Claims
{
    public class Claim
    {
        public Claim(string claimType, string value, string valueType = null)
        {
            ClaimType = claimType;
            Value = value;
        }

        public string ClaimType { get; }

        public string Value { get; }
    }

    public interface IClaimsIdentity : IIdentity
    {
        IList<Claim> Claims { get; }
    }

    /// <summary>
    /// An identity made from claims is authenticated and named by its name claim; one made from
    /// another identity keeps that identity's name and state.
    /// </summary>
    public class ClaimsIdentity : IClaimsIdentity
    {
        public const string NameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        private readonly IIdentity _identity;

        public ClaimsIdentity(IIdentity identity)
        {
            _identity = identity;
        }

        public ClaimsIdentity(IEnumerable<Claim> claims)
        {
            Claims.AddRange(claims);
        }

        public List<Claim> Claims { get; } = new List<Claim>();

        IList<Claim> IClaimsIdentity.Claims => Claims;

        public string Name => _identity != null ? _identity.Name : Claims.FirstOrDefault(c => c.ClaimType == NameClaimType)?.Value;

        public string AuthenticationType => _identity != null ? _identity.AuthenticationType : "OAuth";

        public bool IsAuthenticated => _identity == null || _identity.IsAuthenticated;
    }

    public interface IClaimsPrincipal : IPrincipal
    {
    }

    public class ClaimsPrincipal : IClaimsPrincipal
    {
        public ClaimsPrincipal(IClaimsIdentity[] identities)
        {
            Identity = identities[0];
        }

        public IIdentity Identity { get; }

        public bool IsInRole(string role)
        {
            return ((IClaimsIdentity)Identity).Claims.Any(c => c.ClaimType == System.Security.Claims.ClaimTypes.Role && c.Value == role);
        }
    }
}

namespace Microsoft.IdentityModel.Tokens
{
    /// <summary>
    /// Builds a claims principal from the claim sets of the call's authorization context and
    /// puts it under "Principal". Sign-in can't be had here, so a call with no claims is refused.
    /// </summary>
    public class IdentityModelServiceAuthorizationManager : ServiceAuthorizationManager
    {
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            var authorizationContext = operationContext.ServiceSecurityContext.AuthorizationContext;
            var claims = authorizationContext.ClaimSets
                .SelectMany(claimSet => claimSet)
                .Where(claim => claim.Resource is string)
                .Select(claim => new Claim(claim.ClaimType, (string)claim.Resource))
                .ToList();
            if (claims.Count == 0)
            {
                return false;
            }

            authorizationContext.Properties["Principal"] = new ClaimsPrincipal(new IClaimsIdentity[] { new ClaimsIdentity(claims) });
            return base.CheckAccessCore(operationContext);
        }
    }

    public static class FederatedServiceCredentials
    {
        public static void ConfigureServiceHost(ServiceHostBase serviceHost)
        {
            serviceHost.Authorization.ServiceAuthorizationManager = new IdentityModelServiceAuthorizationManager();
            serviceHost.Authorization.PrincipalPermissionMode = System.ServiceModel.Description.PrincipalPermissionMode.Custom;
        }
    }
}
