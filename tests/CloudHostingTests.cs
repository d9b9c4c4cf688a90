/*
 * Tests for the cloud authorization managers and instance providers that turn an incoming request
 * into a gateway over a company file. Each test gets a fresh container in which the token
 * validator and the auditor are test doubles. Most tests run inside OperationProbe.InOperation,
 * which supplies a live OperationContext built from the given HTTP and message headers. In that
 * context a manager's CheckAccess runs first and sets the thread principal, and the instance
 * providers then read those claims, or headers, to build the gateway. A clock header has to be
 * present before a provider does anything else.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Threading;
using AR.Cloud.Common.Audit;
using AR.Common.OAuth;
using Autofac;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.AccountRight.Cloud.Auth.OAuth;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.Service.Gateway.API;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.ServiceModel.Server.Instance;
using VALNEVIK.Huxley.ServiceModel.Server.ServiceHost;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using Xunit;
using WifClaim = Microsoft.IdentityModel.Claims.Claim;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class CloudHostingTests
    {
        /// <summary>
        /// Each test instance has its own validator, and the same instance is registered in the
        /// container, so counters and refusal flags set by a test reach the managers.
        /// </summary>
        private readonly RecordingValidator _validator = new RecordingValidator();
        private readonly RecordingAuditor _auditor = new RecordingAuditor();

        public CloudHostingTests()
        {
            // xUnit builds a new instance for each test, so this setup replaces the static
            // container before every test.
            ApplicationContext.IsWindowsService = false;
            MonoWcf.GrantBaseAuthorization();
            var builder = new ContainerBuilder();
            IoC.RegisterServices(builder);
            // Registered after RegisterServices, so these doubles override the real validator and
            // auditor.
            builder.RegisterInstance(_validator).As<ICompanyFileTokenValidator>();
            builder.RegisterInstance(_auditor).As<IAuditor>();
            IoC.SetContainer(builder.Build());
        }

        [Fact]
        public void OAuthCheck_GrantsTheCallAndTheCloudProviderBuildsTheGatewayFromItsClaims()
        {
            OperationProbe.InOperation(() =>
            {
                var operationContext = OperationContext.Current;
                // An empty security property is enough for the OAuth check, which reads the
                // request headers and not transport credentials.
                operationContext.IncomingMessageProperties.Security = new SecurityMessageProperty();
                var message = operationContext.RequestContext.RequestMessage;

                // A null analytics logger is accepted on the success path.
                Assert.True(new CompanyFileOAuthAuthorizationManager(null, "host", "deployment").CheckAccess(operationContext, ref message));
                // A successful check puts a claims principal on the thread, and its claims carry
                // the validated data file GUID.
                var claims = ((IClaimsIdentity)Thread.CurrentPrincipal.Identity).Claims;
                Assert.Contains(claims, c => c.ClaimType == "http://valnevik/CompanyFileDataFileId" && c.Value == _validator.Info.DataFileGuid.ToString());

                // The default OAuth provider builds a gateway from the thread principal, and the
                // gateway reports the LocalCloud tier and the validated user.
                var gateway = (IGatewayService)new ServerInstanceProviderCloudOAuth().GetInstance(operationContext.InstanceContext, message);
                var info = gateway.GetCompanyFileInfo();
                Assert.Equal(_validator.Info.DataFileGuid, info.DataFileGuid);
                Assert.Equal("LocalCloud", info.TierMode);
                Assert.Equal("alice", info.UserName);

                API.Core.ICompanyFile opened = null;
                // The factory lambda captures the company file the provider opens, so the test can
                // watch what happens to it over the instance lifetime.
                var provider = new ServerInstanceProviderCloudOAuth(companyFile => new GatewayService(companyFile.Application, opened = companyFile, false, TierMode.LocalCloud));
                var instanceContext = new InstanceContext(new object());
                var instance = provider.GetInstance(instanceContext, message);
                Assert.False(((BusinessLayer.Core.CompanyFile)opened).IsDisposed);
                // Releasing the instance disposes the company file opened for it, and it stays
                // open until then.
                provider.ReleaseInstance(instanceContext, instance);
                Assert.True(((BusinessLayer.Core.CompanyFile)opened).IsDisposed);
            }, OAuthHeaders(), ClientTimeHeader());
        }

        [Fact]
        public void OAuthCheck_DeniesBadHeadersWithoutValidatingAndAuditsARefusedToken()
        {
            var analytics = new RecordingBatchLogger();
            OperationProbe.InOperation(() =>
            {
                var operationContext = OperationContext.Current;
                operationContext.IncomingMessageProperties.Security = new SecurityMessageProperty();
                var message = operationContext.RequestContext.RequestMessage;
                var headers = ((HttpRequestMessageProperty)message.Properties[HttpRequestMessageProperty.Name]).Headers;
                var valid = OAuthHeaders();
                // Six cases, each either removing one required header or giving it a malformed
                // value.
                var badHeaders = new[]
                {
                    ("Authorization", null), ("Authorization", "Basic abc"),
                    ("x-myobarl-cfid", null), ("x-myobarl-cfid", "not-a-guid"),
                    ("x-myobarl-cflsid", null), ("x-myobarl-cflsid", "not-a-guid")
                };

                foreach (var (name, value) in badHeaders)
                {
                    // The valid set is restored first, so each case differs from a good request in
                    // exactly one header.
                    foreach (var header in valid)
                    {
                        headers[header.Key] = header.Value;
                    }

                    headers.Remove(name);
                    if (value != null)
                    {
                        headers[name] = value;
                    }

                    // Bad headers are refused before the validator is called, and each refusal
                    // adds one analytics event.
                    Assert.False(new CompanyFileOAuthAuthorizationManager(analytics, "host", "deployment", 0).CheckAccess(operationContext, ref message));
                }

                // The validator was never called, and the auditor recorded nothing, so malformed
                // headers are handled entirely inside the manager.
                Assert.Equal(0, _validator.Calls);
                Assert.Equal(badHeaders.Length, analytics.Events.Count);
                Assert.Empty(_auditor.Records);

                // Valid headers are restored, so the next denials come from the validator and not
                // from header checks.
                foreach (var header in valid)
                {
                    headers[header.Key] = header.Value;
                }

                _validator.Refuse = true;
                // With the validator throwing, the check is denied for two different values of the
                // final constructor argument.
                Assert.False(new CompanyFileOAuthAuthorizationManager(analytics, "host", "deployment", -1).CheckAccess(operationContext, ref message));
                Assert.False(new CompanyFileOAuthAuthorizationManager(analytics, "host", "deployment", 60000).CheckAccess(operationContext, ref message));
                // Each refused token writes one access-denied audit record.
                Assert.Equal(new List<AuditEventType> { AuditEventType.CompanyFileAccessDenied, AuditEventType.CompanyFileAccessDenied }, _auditor.Records);
                // The count is unchanged, so a refused token adds no analytics event.
                Assert.Equal(badHeaders.Length, analytics.Events.Count);
            }, OAuthHeaders());
        }

        [Fact]
        public void WifCheck_PutsThePrincipalOnTheThreadAndTheProviderBuildsTheGatewayFromClaimsOrFlareHeaders()
        {
            var info = _validator.Info;
            // The claim types carry the same prefix that the OAuth check uses in its claims, and
            // their values come from the validator info, so both routes describe the same file.
            var claims = new[]
            {
                ("UserName", info.Username), ("DBconnection", info.ConnectionString), ("CompanyFileDataFileId", info.DataFileGuid.ToString()),
                ("CompanyFileSessionId", Guid.NewGuid().ToString()), ("UserAuthenticationId", info.UId.ToString()), ("FileKeyIdentifier", info.FileKeyId.ToString()),
                ("FileKey", Convert.ToBase64String(info.FileKey)), ("FileCreationDate", info.FileCreationDate.ToString("o")), ("ComplianceRegion", "1"),
                ("ProductCode", "2"), ("ProductLevel", "3"), ("UIAccessFlags", "4"), ("ApplicationLicenceXml", TestSupport.LicenceXml())
            }.Select(claim => new System.IdentityModel.Claims.Claim("http://valnevik/" + claim.Item1, claim.Item2, Rights.PossessProperty));
            // A real company file is created under the relative Library folder so the provider can
            // open it by name.
            var flareFile = Guid.NewGuid().ToString("N");
            var flarePath = Path.GetFullPath(Path.Combine("Library", flareFile + ".myox"));
            new API.Services.CompanyFile.SAPICompanyFileService().CreateDatabase(new API.Services.Helpers.NewCompanyFileService.NewCompanyFileSettings { DatabaseFileName = flarePath });

            OperationProbe.InOperation(() =>
            {
                var operationContext = OperationContext.Current;
                // The policy adds the prepared claims, which makes them the service security
                // context claims that the WIF manager evaluates.
                var policies = new List<IAuthorizationPolicy> { new ClaimSetPolicy(new DefaultClaimSet(claims.ToArray())) }.AsReadOnly();
                operationContext.IncomingMessageProperties.Security = new SecurityMessageProperty { ServiceSecurityContext = new ServiceSecurityContext(policies) };
                var message = operationContext.RequestContext.RequestMessage;

                // The WIF manager grants the call and leaves a claims principal on the thread.
                Assert.True(new CustomIdentityModelServiceAuthorizationManager().CheckAccess(operationContext, ref message));
                Assert.IsAssignableFrom<IClaimsPrincipal>(Thread.CurrentPrincipal);

                // Built from claims, the gateway reports the ServerTierGateway tier and the
                // claimed user.
                var fromClaims = ((IGatewayService)new ServerInstanceProvider().GetInstance(operationContext.InstanceContext, message)).GetCompanyFileInfo();
                Assert.Equal(info.DataFileGuid, fromClaims.DataFileGuid);
                Assert.Equal("ServerTierGateway", fromClaims.TierMode);
                Assert.Equal("alice", fromClaims.UserName);

                var flareHeaders = new Dictionary<string, string> { { "CompanyFile", flareFile }, { "ApplicationLicenceXml", TestSupport.LicenceXml() } };
                // With a null instance context, the provider takes the file name and licence from
                // headers and opens the file under Library as Administrator.
                var flare = ((IGatewayService)new ServerInstanceProvider().GetInstance(null, TestSupport.RequestMessage(flareHeaders.Concat(ClientTimeHeader()).ToDictionary(h => h.Key, h => h.Value)))).GetCompanyFileInfo();
                // The GUID matches the one stored in the file, which shows the provider opened
                // that file.
                Assert.Equal(TestSupport.ReadDataFileGuid(flarePath), flare.DataFileGuid);
                Assert.Equal("Administrator", flare.UserName);

                flareHeaders["CompanyFile"] = "company";
                // The test expects an ArgumentException for the name "company".
                Assert.Throws<ArgumentException>(() => new ServerInstanceProvider().GetInstance(null, TestSupport.RequestMessage(flareHeaders.Concat(ClientTimeHeader()).ToDictionary(h => h.Key, h => h.Value))));
            }, messageHeaders: ClientTimeHeader());
        }

        [Fact]
        public void CloudProviders_RefuseAMissingClientTimeOrSession()
        {
            // A missing clock header and an unparseable one both throw ArgumentNullException,
            // before any session or principal is looked at.
            foreach (var clientTime in new[] { null, "not a time" })
            {
                var headers = clientTime == null ? new Dictionary<string, string>() : new Dictionary<string, string> { { "ClientTime", clientTime } };
                Assert.Throws<ArgumentNullException>(() => new ServerInstanceProviderCloudOAuth().GetInstance(null, TestSupport.RequestMessage(headers)));
            }

            // A principal with only a user-name claim has a valid clock but no session.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new IClaimsIdentity[] { new ClaimsIdentity(new[] { new WifClaim("http://valnevik/UserName", "alice") }) });
            // Without session claims both providers throw HuxleySessionTimeoutException.
            Assert.Throws<HuxleySessionTimeoutException>(() => new ServerInstanceProviderCloudOAuth().GetInstance(null, TestSupport.RequestMessage(ClientTimeHeader())));
            Assert.Throws<HuxleySessionTimeoutException>(() => new ServerInstanceProvider().GetInstance(null, TestSupport.RequestMessage(ClientTimeHeader())));
        }

        [Fact]
        public void TypedWireOAuthFactory_BuildsTheHostForTheNamedTypeAndOpensOnHttp()
        {
            var provider = new ServerInstanceProviderCloudOAuth();
            var factory = new TypedWireServiceHostFactoryOAuth(type => provider);
            var baseAddresses = new[] { new Uri("http://127.0.0.1:18736/TypedWire.svc") };
            // The full name, the assembly-qualified name and the full name with another assembly
            // all resolve to OperationProbe, so only the type-name part decides the match.
            var names = new[] { typeof(OperationProbe).FullName, typeof(OperationProbe).AssemblyQualifiedName, typeof(OperationProbe).FullName + ", Another.Assembly" };

            foreach (var name in names)
            {
                var built = Assert.IsType<TypedWireServiceHostOAuth>(factory.CreateServiceHost(name, baseAddresses));
                Assert.Equal(typeof(OperationProbe), built.Description.ServiceType);
            }

            // A name that matches no type throws InvalidOperationException instead of returning a
            // host.
            Assert.Throws<InvalidOperationException>(() => factory.CreateServiceHost("No.Such.Service", baseAddresses));

            var host = factory.CreateServiceHost(typeof(OperationProbe).FullName, baseAddresses);
            host.Open();
            try
            {
                // The dispatch runtime of the IOperationProbe endpoint shows which instance
                // provider the host actually installed.
                var dispatchRuntime = host.ChannelDispatchers.Cast<System.ServiceModel.Dispatcher.ChannelDispatcher>().SelectMany(d => d.Endpoints).Single(e => e.ContractName == nameof(IOperationProbe)).DispatchRuntime;
                // The installed provider is the exact object the factory callback returned.
                Assert.Same(provider, dispatchRuntime.InstanceProvider);
                // The opened host carries both the serializer behavior and the observability
                // behavior.
                Assert.NotNull(host.Description.Behaviors.Find<Common.TypedWireDataContractSerializerServiceBehavior>());
                Assert.NotNull(host.Description.Behaviors.Find<Analytics.TypedWireOperationObservabilityBehavior>());
            }
            finally
            {
                host.Close();
            }
        }

        /// <summary>
        /// Each call makes new file and session GUIDs, and a Bearer token.
        /// </summary>
        private Dictionary<string, string> OAuthHeaders()
        {
            return new Dictionary<string, string>
            {
                { "Authorization", "Bearer token" },
                { "x-myobarl-cfid", Guid.NewGuid().ToString() },
                { "x-myobarl-cflsid", Guid.NewGuid().ToString() }
            };
        }

        private static Dictionary<string, string> ClientTimeHeader()
        {
            // The local time in round-trip "o" format parses back unambiguously.
            return new Dictionary<string, string> { { "ClientTime", DateTime.Now.ToString("o") } };
        }

        /// <summary>
        /// Validator double that counts calls and either returns fixed info or throws a
        /// token-validation exception.
        /// </summary>
        private sealed class RecordingValidator : ICompanyFileTokenValidator
        {
            /// <summary>
            /// The info is fixed for each instance, so tests can compare gateway and claim values
            /// against it.
            /// </summary>
            public CompanyFileAuthorisationInfo Info { get; } = new CompanyFileAuthorisationInfo
            {
                Username = "alice",
                UId = Guid.NewGuid(),
                Utc_token_expiry = DateTime.UtcNow.AddHours(1),
                ConnectionString = "Data Source=cloud.myox",
                DataFileGuid = Guid.NewGuid(),
                FileKeyId = Guid.NewGuid(),
                FileKey = new byte[] { 1, 2, 3 },
                FileCreationDate = DateTime.UtcNow
            };

            public int Calls { get; private set; }

            public bool Refuse { get; set; }

            public CompanyFileAuthorisationInfo ValidateOAuthToken(Guid loginSessionId, Guid companyFileId, string oAuthToken)
            {
                // Calls are counted before the refusal check, so refused validations count too.
                Calls++;
                if (Refuse)
                {
                    throw new OAuthTokenValidationException("refused");
                }

                return Info;
            }
        }

        /// <summary>
        /// Authorization policy that adds one fixed claim set, issued by the system claim set,
        /// whenever it is evaluated.
        /// </summary>
        private sealed class ClaimSetPolicy : IAuthorizationPolicy
        {
            private readonly ClaimSet _claimSet;

            public ClaimSetPolicy(ClaimSet claimSet)
            {
                _claimSet = claimSet;
            }

            public string Id { get; } = Guid.NewGuid().ToString();

            public ClaimSet Issuer => ClaimSet.System;

            public bool Evaluate(EvaluationContext evaluationContext, ref object state)
            {
                evaluationContext.AddClaimSet(this, _claimSet);
                // Returning true means evaluation is complete and the policy does not need to run
                // again.
                return true;
            }
        }

        /// <summary>
        /// Auditor double that keeps only the event type of each record, in call order.
        /// </summary>
        private sealed class RecordingAuditor : IAuditor
        {
            public List<AuditEventType> Records { get; } = new List<AuditEventType>();

            public void Log(Guid companyFileId, string userId, string description, AuditEventType eventType, string details, Guid userAuthenticationId, string sourceIpAddress, string loginSessionId, string data)
            {
                Records.Add(eventType);
            }
        }
    }
}
