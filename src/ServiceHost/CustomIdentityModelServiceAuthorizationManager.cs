/*
 * Extends the identity-model authorization manager so that, after the base check, any claims
 * principal it left under the "Principal" key of the authorization context becomes
 * Thread.CurrentPrincipal. The base result is returned unchanged.
 */
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Tokens;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class CustomIdentityModelServiceAuthorizationManager : IdentityModelServiceAuthorizationManager
    {
        public override bool CheckAccess(OperationContext operationContext, ref Message message)
        {
            var accessStatus = base.CheckAccess(operationContext, ref message);
            object outPrincipal;
            // The principal is copied even when the base check returned false. If the property is
            // missing or is not a claims principal, the thread principal is left alone.
            if (operationContext.ServiceSecurityContext.AuthorizationContext.Properties.TryGetValue("Principal", out outPrincipal))
            {
                if (outPrincipal is IClaimsPrincipal claimsPrincipal)
                {
                    Thread.CurrentPrincipal = claimsPrincipal;
                }
            }
            return accessStatus;
        }
    }
}
