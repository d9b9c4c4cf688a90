// Stand-in for the sign-in libraries (VALNEVIK.AccountRight.Cloud.Auth, AR.Common.OAuth,
// Valnevik.ServiceModel.LiveDirectory). A sign-in service is not rebuilt: the company file
// token validator refuses every token.
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Principal;
using AR.Cloud.Common.Classic.Storage.Table;
using AR.Common.OAuth;
using VALNEVIK.AccountRight.Cloud.Auth.Http;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Network;
using Valnevik.ServiceModel.LiveDirectory;

namespace AR.Common.OAuth
{
    public class CompanyFileAuthorisationInfo
    {
        public string Username { get; set; }
        public Guid UId { get; set; }
        public DateTime Utc_token_expiry { get; set; }
        public string ConnectionString { get; set; }
        public Guid DataFileGuid { get; set; }
        public Guid FileKeyId { get; set; }
        public byte[] FileKey { get; set; }
        public DateTime FileCreationDate { get; set; }
        public int ComplianceRegion { get; set; }
        public int ProductCode { get; set; }
        public int ProductLevel { get; set; }
        public int UIAccessFlags { get; set; }
    }

    public class OAuthTokenValidationException : Exception
    {
        public OAuthTokenValidationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Makes the given principal the call's principal.
    /// </summary>
    public class OAuthPrincipalAuthorizationPolicy : IAuthorizationPolicy
    {
        private readonly IPrincipal _principal;

        public OAuthPrincipalAuthorizationPolicy(IPrincipal principal)
        {
            _principal = principal;
        }

        public string Id { get; } = Guid.NewGuid().ToString();

        public ClaimSet Issuer => ClaimSet.System;

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            evaluationContext.Properties["Principal"] = _principal;
            evaluationContext.Properties["Identities"] = new List<IIdentity> { _principal.Identity };
            return true;
        }
    }
}

namespace VALNEVIK.AccountRight.Cloud.Auth.Http
{
    public interface IHttpRequestHelper
    {
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
    }
}

namespace VALNEVIK.AccountRight.Cloud.Auth.OAuth
{
    public interface IOAuthCacheRetryAction
    {
    }

    public class OAuthCacheRetryAction : IOAuthCacheRetryAction
    {
        public OAuthCacheRetryAction(TimeSpan retryInterval, int retryCount)
        {
        }
    }

    public interface IOAuthTokenCache
    {
    }

    public class OAuthTokenCache : IOAuthTokenCache
    {
        public OAuthTokenCache(string connectionString, IOAuthCacheRetryAction retryAction)
        {
        }
    }

    public interface ITokenValidatorHelper
    {
    }

    public class TokenValidatorHelper : ITokenValidatorHelper
    {
    }

    public interface ITokenValidator
    {
    }

    public class TokenValidator : ITokenValidator
    {
        public TokenValidator(string oAuthServiceBaseAddress, IHttpRequestHelper httpRequestHelper, IOAuthTokenCache tokenCache, INetworkUnavailableRetryAction retryAction, ILiveDirectoryTokenValidator liveDirectoryTokenValidator, ITokenValidatorHelper tokenValidatorHelper)
        {
        }
    }

    public interface ICompanyFileTokenValidator
    {
        CompanyFileAuthorisationInfo ValidateOAuthToken(Guid loginSessionId, Guid companyFileId, string oAuthToken);
    }

    public class CompanyFileTokenValidator : ICompanyFileTokenValidator
    {
        public CompanyFileTokenValidator(IOAuthTokenCache tokenCache, ICloudTableProvider tableProvider, int cacheEntryDeleteDelayMilliseconds, INetworkUnavailableRetryAction retryAction)
        {
        }

        public CompanyFileAuthorisationInfo ValidateOAuthToken(Guid loginSessionId, Guid companyFileId, string oAuthToken)
        {
            throw new OAuthTokenValidationException("No sign-in service is available to validate the token.");
        }
    }
}

namespace Valnevik.ServiceModel.LiveDirectory
{
    public interface ILiveDirectoryTokenValidator
    {
    }

    public class LiveDirectoryTokenValidator : ILiveDirectoryTokenValidator
    {
        public LiveDirectoryTokenValidator(string authority, List<string> validAudiences)
        {
        }
    }
}

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Network
{
    public interface INetworkUnavailableRetryAction
    {
    }

    public class NetworkUnavailableRetryAction : INetworkUnavailableRetryAction
    {
        public NetworkUnavailableRetryAction(TimeSpan retryInterval, int retryCount)
        {
        }
    }
}
