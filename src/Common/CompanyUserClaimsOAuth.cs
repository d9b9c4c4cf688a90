/*
 * Turns a claim set into typed properties, all parsed once in the constructor. Claims are grouped
 * by type, the first value of each is kept, and each is read through Value, which adds the common
 * prefix. Only Username and DbConnectionString may be absent. Every other claim goes through
 * Guid.Parse, Convert.FromBase64String, DateTime.Parse or int.Parse, which throw on a missing
 * (null) or malformed value, so construction fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.IdentityModel.Claims;

namespace VALNEVIK.Huxley.CloudContext
{
    /// <summary>
    /// The company file user's claims, as CompanyFileOAuthAuthorizationManager writes them.
    /// </summary>
    public class CompanyUserClaimsOAuth
    {
        private const string Prefix = "http://valnevik/";
        private readonly IDictionary<string, string> _values;

        public CompanyUserClaimsOAuth(IEnumerable<Claim> claims)
        {
            // Claim types match ordinally and case-sensitively, and grouping first keeps
            // ToDictionary from throwing on a repeated type.
            _values = claims.GroupBy(claim => claim.ClaimType).ToDictionary(group => group.Key, group => group.First().Value);

            Username = Value("UserName");
            DbConnectionString = Value("DBconnection");
            CompanyDataFileId = Guid.Parse(Value("CompanyFileDataFileId"));
            CompanyFileLoginSession = Guid.Parse(Value("CompanyFileSessionId"));
            UserAuthenticationId = Guid.Parse(Value("UserAuthenticationId"));
            FileKeyId = Guid.Parse(Value("FileKeyIdentifier"));
            FileKey = Convert.FromBase64String(Value("FileKey"));
            // RoundtripKind keeps the kind the string states: a trailing "Z" gives a UTC value,
            // and no offset gives Unspecified.
            FileCreationDate = DateTime.Parse(Value("FileCreationDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // The invariant culture makes "2" parse as 2 whatever the server's culture.
            ComplianceRegion = int.Parse(Value("ComplianceRegion"), CultureInfo.InvariantCulture);
            ProductCode = int.Parse(Value("ProductCode"), CultureInfo.InvariantCulture);
            ProductLevel = int.Parse(Value("ProductLevel"), CultureInfo.InvariantCulture);
            UIAccessFlags = int.Parse(Value("UIAccessFlags"), CultureInfo.InvariantCulture);
        }

        public string Username { get; }
        public string DbConnectionString { get; }
        public Guid CompanyDataFileId { get; }
        public Guid CompanyFileLoginSession { get; }
        public Guid UserAuthenticationId { get; }
        public Guid FileKeyId { get; }
        public byte[] FileKey { get; }
        public DateTime FileCreationDate { get; }
        public int ComplianceRegion { get; }
        public int ProductCode { get; }
        public int ProductLevel { get; }
        public int UIAccessFlags { get; }

        /// <summary>
        /// Returns null instead of throwing, leaving the parse that follows to decide.
        /// </summary>
        protected string Value(string claimName)
        {
            string value;
            return _values.TryGetValue(Prefix + claimName, out value) ? value : null;
        }
    }
}
