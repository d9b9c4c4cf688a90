/*
 * Decides whether an incoming service call may proceed. It first runs the base WCF access check,
 * then requires a Bearer Authorization header and two GUID headers, one holding the company file
 * id and one the login session id. It passes all three to a company-file token validator resolved
 * from the IoC container. On success, the validator's result becomes claims on both the thread
 * principal and the operation's ServiceSecurityContext. Each path through the check (success,
 * rejection or exception) ends in a finally block that may emit one analytics event, depending on
 * the logger state and an elapsed-time threshold. Only a rejected token also writes an audit
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using AR.Cloud.Common.Audit;
using AR.Common.OAuth;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.AccountRight.Cloud.Auth.OAuth;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using VALNEVIK.RedisLogger.Batched;

namespace VALNEVIK.Huxley.ServiceModel.Server.ServiceHost
{
    public class CompanyFileOAuthAuthorizationManager : ServiceAuthorizationManager
    {
        private static readonly Lazy<Version> AssemblyVersion = new Lazy<Version>(() => Assembly.GetExecutingAssembly().GetName().Version);
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This may be null; LogAnalyticsEvent then skips logging.
        /// </summary>
        private readonly IBatchLogger _analyticsLogger;
        private readonly string _environmentHostName;
        private readonly string _environmentDeploymentId;
        /// <summary>
        /// A negative value turns analytics off completely. Zero or a positive value sets the
        /// minimum elapsed milliseconds a check must take before it is logged.
        /// </summary>
        private readonly long _elapsedTimeLogThreshold;

        public CompanyFileOAuthAuthorizationManager(IBatchLogger analyticsLogger, string hostName, string deploymentId, long elapsedTimeLogThreshold = -1)
        {
            _analyticsLogger = analyticsLogger;
            _environmentHostName = hostName;
            _environmentDeploymentId = deploymentId;
            _elapsedTimeLogThreshold = elapsedTimeLogThreshold;
        }

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            // If the base check rejects the call, the method returns before the try block, so no
            // analytics event or audit entry is produced.
            if (!base.CheckAccessCore(operationContext))
            {
                return false;
            }

            // These locals are declared outside the try so the finally block can report whatever
            // had been learned before the method returned or threw. Values never reached stay
            // null.
            string failureMessage = null;
            Guid? cfId = null;
            Guid? loginSession = null;
            string sourceIp = null;
            string user = null;
            Uri url = null;
            var stopWatch = Stopwatch.StartNew();

            try
            {
                var requestContext = operationContext.RequestContext;
                // This early return still passes through the finally block, which logs a failure
                // with a null URL and empty ids.
                if (requestContext == null)
                {
                    failureMessage = "Missing RequestContext object.";
                    Logger.Warning(failureMessage);
                    return false;
                }

                var message = requestContext.RequestMessage;
                url = message.Headers.To;

                var authorizationHeaderName = HttpRequestHeader.Authorization.ToString();
                var authorizationToken = message.GetHttpHeader(authorizationHeaderName);
                // The prefix test ignores case, so "bearer abc" is accepted. A token of exactly
                // "Bearer " passes here and leaves an empty token for the validator.
                if (authorizationToken == null || !authorizationToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    // The real token is never written to the log. A present but malformed header
                    // is shown as a placeholder, and a missing one shows as an empty value.
                    failureMessage = LogInvalidHeaderEntry(authorizationHeaderName, authorizationToken == null ? null : "<redacted>");
                    stopWatch.Stop();
                    return false;
                }

                var cfidHeader = message.GetHttpHeader("x-myobarl-cfid");
                // A missing or non-GUID header leaves cfId without a value, which rejects the
                // call. The raw header value is included in the warning.
                cfId = cfidHeader.AsGuid();
                if (!cfId.HasValue)
                {
                    failureMessage = LogInvalidHeaderEntry("x-myobarl-cfid", cfidHeader);
                    stopWatch.Stop();
                    return false;
                }

                var cflsidHeader = message.GetHttpHeader("x-myobarl-cflsid");
                loginSession = cflsidHeader.AsGuid();
                if (!loginSession.HasValue)
                {
                    failureMessage = LogInvalidHeaderEntry("x-myobarl-cflsid", cflsidHeader);
                    stopWatch.Stop();
                    return false;
                }

                var validator = IoC.Resolve<ICompanyFileTokenValidator>();
                // This strips the seven-character "Bearer " prefix. For example, "Bearer xyz"
                // becomes "xyz".
                var oAuthToken = authorizationToken.Substring("Bearer ".Length);
                CompanyFileAuthorisationInfo authInfo;
                try
                {
                    // Only OAuthTokenValidationException is turned into a denial here. Any other
                    // exception from the validator reaches the outer catch and is rethrown.
                    authInfo = validator.ValidateOAuthToken(loginSession.Value, cfId.Value, oAuthToken);
                }
                catch (OAuthTokenValidationException ex)
                {
                    failureMessage = "Failed to validate security token: " + ex.Message;
                    LogTokenValidationException(oAuthToken, cfId.Value, loginSession.Value, ex);
                    // An audit record is written only for a token rejection. Header problems are
                    // logged as warnings without an audit entry.
                    AuditEvent(AuditEventType.CompanyFileAccessDenied, "Access Denied", cfId, loginSession);
                    stopWatch.Stop();
                    return false;
                }

                // Claims are attached only after validation succeeds, so a denied call never gets
                // a principal built from this manager.
                AddClaimsToSecurityContext(operationContext, authInfo, cfId.Value, loginSession.Value);
                user = authInfo.UId.ToString();

                // The remote endpoint property may be missing, in which case the source IP stays
                // null in the analytics event.
                var remoteEndpointProperty = operationContext.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                sourceIp = remoteEndpointProperty != null ? remoteEndpointProperty.Address : null;

                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                // The message is recorded so that the finally block logs the call as a failure
                // before the exception propagates unchanged.
                failureMessage = ex.Message;
                throw;
            }
            finally
            {
                var callTraceId = CallSessionOperationContext.Current.SessionId;
                // A GUID? without a value turns into an empty string here. This runs on every path
                // that gets past the base check, including early returns and thrown exceptions.
                LogAnalyticsEvent(url, cfId.ToString(), loginSession.ToString(), callTraceId, stopWatch.ElapsedMilliseconds, failureMessage, sourceIp, user);
            }

            return true;
        }

        private void AddClaimsToSecurityContext(OperationContext operationContext, CompanyFileAuthorisationInfo authInfo, Guid companyFileId, Guid loginSessionId)
        {
            var claimsIdentity = new ClaimsIdentity(GetClaims(authInfo, companyFileId, loginSessionId));
            // The thread principal must be set first, because the policy below is built from
            // Thread.CurrentPrincipal.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new[] { claimsIdentity });

            var messageSecurity = operationContext.IncomingMessageProperties.Security;
            var policies = new List<System.IdentityModel.Policy.IAuthorizationPolicy>
            {
                new OAuthPrincipalAuthorizationPolicy(Thread.CurrentPrincipal)
            };

            // This replaces the operation's security context with one holding just the OAuth
            // principal policy, so later authorization sees these claims.
            messageSecurity.ServiceSecurityContext = new ServiceSecurityContext(policies.AsReadOnly());
        }

        private void LogAnalyticsEvent(Uri url, string fileId, string loginSessionId, string callTraceId, long elapsedTime, string errorMessage, string sourceIpAddress, string userId)
        {
            // Logging is skipped when no batch logger was supplied or when the logger reports it
            // is disabled.
            if (_analyticsLogger == null || !_analyticsLogger.IsEnabled)
            {
                return;
            }

            if (_elapsedTimeLogThreshold < 0)
            {
                return;
            }

            // Example: with a threshold of 200, a check taking 150 ms is not logged and one taking
            // 250 ms is. A threshold of 0 logs every check.
            if (elapsedTime < _elapsedTimeLogThreshold)
            {
                return;
            }

            // The status is "Failure" whenever a failure message was recorded, whatever its cause,
            // and the details carry that message with a fixed prefix.
            var authorizationEvent = new AuthorizationManagerEvent
            {
                EnvironmentInstanceId = _environmentHostName,
                EnvironmentDeploymentId = _environmentDeploymentId,
                ApplicationVersion = AssemblyVersion.Value.ToString(),
                Url = url?.ToString(),
                CollabFileId = fileId,
                LoginSessionId = loginSessionId,
                CallTraceId = callTraceId,
                Operation = "CheckAccessCore()",
                OperationElapsedTimeMilliseconds = elapsedTime,
                Status = string.IsNullOrEmpty(errorMessage) ? "Success" : "Failure",
                Details = !string.IsNullOrEmpty(errorMessage) ? $"OAuthTokenValidationException: {errorMessage}" : null,
                SourceIpAddress = sourceIpAddress,
                UserId = userId
            };
            _analyticsLogger.Log(authorizationEvent);
        }

        private static void LogTokenValidationException(string oAuthToken, Guid companyFileId, Guid loginSessionId, OAuthTokenValidationException ex)
        {
            // Only the two ids and the exception are written; the token parameter does not appear
            // in the message.
            Logger.ErrorException($"Failed to validate security tokens. CompanyFileId:{companyFileId}, CompanyFileLoginSession:{loginSessionId}", ex);
        }

        private static string LogInvalidHeaderEntry(string headerName, string headerValue)
        {
            var failureMessage = $"{headerName} header entry is missing or is not valid. Value: {headerValue}";
            Logger.Warning(failureMessage);
            return failureMessage;
        }

        private static void AuditEvent(AuditEventType eventType, string description, Guid? cfId, Guid? loginSession)
        {
            var auditor = IoC.ResolveAuditor();
            // A null company file id is audited as Guid.Empty, and a null session as a null
            // string.
            auditor.Log(cfId ?? Guid.Empty, null, description, eventType, null, Guid.Empty, null, loginSession?.ToString(), string.Empty);
        }

        private static IEnumerable<Claim> GetClaims(CompanyFileAuthorisationInfo info, Guid companyFileId, Guid loginSessionId)
        {
            // The expiry uses the "u" sortable UTC format and the creation date uses the "o"
            // round-trip format. Numeric fields are formatted with the invariant culture, so claim
            // values do not change with the server locale.
            return new Claim[]
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", info.Username),
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", info.UId.ToString()),
                new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/expiration", info.Utc_token_expiry.ToString("u")),
                new Claim("http://valnevik/DBconnection", info.ConnectionString, @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/CompanyFileId", companyFileId.ToString(), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/CompanyFileDataFileId", info.DataFileGuid.ToString(), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/UserName", info.Username, @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/CompanyFileSessionId", loginSessionId.ToString(), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/FileKeyIdentifier", info.FileKeyId.ToString()),
                new Claim("http://valnevik/FileKey", Convert.ToBase64String(info.FileKey), @"http://www.w3.org/2001/XMLSchema#base64Binary"),
                new Claim("http://valnevik/FileCreationDate", info.FileCreationDate.ToString("o"), @"http://www.w3.org/2001/XMLSchema#dateTime"),
                new Claim("http://valnevik/ComplianceRegion", info.ComplianceRegion.ToString(System.Globalization.CultureInfo.InvariantCulture), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/ProductCode", info.ProductCode.ToString(System.Globalization.CultureInfo.InvariantCulture), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/ProductLevel", info.ProductLevel.ToString(System.Globalization.CultureInfo.InvariantCulture), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/UIAccessFlags", info.UIAccessFlags.ToString(System.Globalization.CultureInfo.InvariantCulture), @"http://www.w3.org/2001/XMLSchema#string"),
                new Claim("http://valnevik/UserAuthenticationId", info.UId.ToString())
            };
        }
    }
}
