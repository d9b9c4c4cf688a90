/*
 * Reads the user id from the current thread principal's claims, throwing InvalidOperationException
 * when the principal is not a claims identity or has no such claim.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.IdentityModel.Claims;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public class ClaimsIdentityHelper
    {
        public Guid GetLoggedOnUserId()
        {
            var identity = Thread.CurrentPrincipal?.Identity as IClaimsIdentity;
            var claim = identity?.Claims.FirstOrDefault(c => c.ClaimType == "http://valnevik/UserAuthenticationId");
            if (claim == null)
            {
                throw new InvalidOperationException("The current principal carries no user id claim.");
            }

            // With several matching claims the first is used, and a non-GUID value throws
            // FormatException.
            return Guid.Parse(claim.Value);
        }
    }
}
