using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.Claims;

namespace VALNEVIK.Huxley.CloudContext
{
    /// <summary>
    /// The claims of a company file user signed in through the identity provider: the OAuth set
    /// and the application licence XML.
    /// </summary>
    public class CompanyUserClaims : CompanyUserClaimsOAuth
    {
        public CompanyUserClaims(IEnumerable<Claim> claims)
            : base(claims)
        {
            ApplicationLicenceXml = Value("ApplicationLicenceXml");
        }

        public string ApplicationLicenceXml { get; }

        public Guid DataFileGuid => CompanyDataFileId;
    }
}
