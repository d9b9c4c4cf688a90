using System.IdentityModel.Claims;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Microsoft.IdentityModel.Claims;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
    public class NetworkModeServiceAuthorizationManager : ServiceAuthorizationManager
    {
        /// <summary>
        /// Called when authorization for a message is checked. Here we set the current thread principal from the authorization context.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public override bool CheckAccess(OperationContext operationContext, ref Message message)
        {
            // The base result is returned unchanged. Setting the thread principal never changes
            // the access decision.
            var result = base.CheckAccess(operationContext, ref message);

            object principalProperty;
            // NetworkModeAuthorizationPolicy sets this entry. When it is missing or is not an
            // IClaimsPrincipal, Thread.CurrentPrincipal is left as it was.
            if (operationContext.ServiceSecurityContext.AuthorizationContext.Properties.TryGetValue("Principal", out principalProperty))
            {
                var principal = principalProperty as IClaimsPrincipal;
                if (principal != null)
                {
                    Thread.CurrentPrincipal = principal;
                }
            }
            return result;
        }
    }
}
