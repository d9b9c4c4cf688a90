/*
 * Checks how the network host turns a caller's user name and password into claims. The
 * authenticator from the host's credentials validates a UserNameSecurityToken into a
 * NetworkModeAuthorizationPolicy. Evaluating that policy against a matching identity stores a
 * claims principal in the evaluation context. The authorization manager, run inside a real
 * operation, puts that principal on the thread. The constructor patches the base authorization
 * check through MonoWcf so the manager's own check decides.
 */
using System.Collections.Generic;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess;
using VALNEVIK.Huxley.ServiceModel.Server.ServiceHost;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class NetworkModeCredentialsTests
    {
        public NetworkModeCredentialsTests()
        {
            ApplicationContext.IsWindowsService = true;
            // GrantBaseAuthorization patches only on its first call, so running it in every test's
            // constructor applies the patch once.
            MonoWcf.GrantBaseAuthorization();
        }

        [Fact]
        public void NetworkHost_TurnsTheCallersUserNameAndPasswordIntoTheClaimsPrincipal()
        {
            var host = new HuxleyServiceHostFactory().CreateServiceHost(typeof(GatewayService));
            host.Open();
            try
            {
                // The host must be configured with both the network authorization manager and the
                // network credentials types.
                Assert.IsType<NetworkModeServiceAuthorizationManager>(host.Authorization.ServiceAuthorizationManager);
                var credentials = Assert.IsType<NetworkModeServiceCredentials>(host.Description.Behaviors.Find<System.ServiceModel.Description.ServiceCredentials>());
                // Asks for the receiving side's authenticator for user name tokens; the token
                // resolver from the out parameter is not needed.
                var requirement = new RecipientServiceModelSecurityTokenRequirement { TokenType = SecurityTokenTypes.UserName };
                var authenticator = credentials.CreateSecurityTokenManager().CreateSecurityTokenAuthenticator(requirement, out _);
                // Single makes the test fail unless validation yields exactly one
                // NetworkModeAuthorizationPolicy.
                var policy = authenticator.ValidateToken(new UserNameSecurityToken("Administrator", "pw")).OfType<NetworkModeAuthorizationPolicy>().Single();

                // The identity's name matches the token's user name, which is the case where
                // Evaluate must succeed.
                var context = new TestEvaluationContext(new GenericIdentity("Administrator"));
                object state = null;
                Assert.True(policy.Evaluate(context, ref state));

                // The principal is stored under "Principal", with the user name and password as
                // plain claim values.
                var principal = Assert.IsAssignableFrom<IClaimsPrincipal>(context.Properties["Principal"]);
                var claims = ((IClaimsIdentity)principal.Identity).Claims;
                Assert.Equal("Administrator", claims.Single(c => c.ClaimType == "Username").Value);
                Assert.Equal("pw", claims.Single(c => c.ClaimType == "Password").Value);

                // CheckAccess needs a live OperationContext with a request message, which the test
                // gets by running inside OperationProbe's operation.
                OperationProbe.InOperation(() =>
                {
                    var policies = authenticator.ValidateToken(new UserNameSecurityToken("Administrator", "pw"));
                    var operationContext = OperationContext.Current;
                    // Attaches a security property built from freshly validated policies, standing
                    // where the security channel's result would be.
                    operationContext.IncomingMessageProperties.Security = new SecurityMessageProperty { ServiceSecurityContext = new ServiceSecurityContext(policies) };
                    var message = operationContext.RequestContext.RequestMessage;

                    Assert.True(host.Authorization.ServiceAuthorizationManager.CheckAccess(operationContext, ref message));
                    // After CheckAccess the thread's principal must be the claims principal
                    // carrying the password.
                    var threadPrincipal = Assert.IsAssignableFrom<IClaimsPrincipal>(Thread.CurrentPrincipal);
                    Assert.Contains(((IClaimsIdentity)threadPrincipal.Identity).Claims, c => c.ClaimType == "Password" && c.Value == "pw");
                });

                // A name that does not match the token's user makes Evaluate return false and
                // leaves no principal behind.
                var stranger = new TestEvaluationContext(new GenericIdentity("Someone"));
                Assert.False(policy.Evaluate(stranger, ref state));
                Assert.False(stranger.Properties.ContainsKey("Principal"));
            }
            finally
            {
                host.Close();
            }
        }

        /// <summary>
        /// Minimal evaluation context: only Properties keeps state, seeded with one identity under
        /// "Identities"; claim sets are always empty and AddClaimSet and RecordExpirationTime
        /// discard their input.
        /// </summary>
        private sealed class TestEvaluationContext : EvaluationContext
        {
            public TestEvaluationContext(IIdentity identity)
            {
                Properties["Identities"] = new List<IIdentity> { identity };
            }

            public override int Generation => 0;

            public override IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

            public override System.Collections.ObjectModel.ReadOnlyCollection<System.IdentityModel.Claims.ClaimSet> ClaimSets => new List<System.IdentityModel.Claims.ClaimSet>().AsReadOnly();

            public override void AddClaimSet(IAuthorizationPolicy policy, System.IdentityModel.Claims.ClaimSet claimSet)
            {
            }

            public override void RecordExpirationTime(System.DateTime expirationTime)
            {
            }
        }
    }
}
