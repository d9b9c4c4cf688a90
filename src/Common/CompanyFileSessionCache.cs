using System.Collections.Concurrent;
using VALNEVIK.Huxley.API.Core;

namespace VALNEVIK.Huxley.Context
{
    /// <summary>
    /// Company files kept open for a login session, found by its session token.
    /// </summary>
    public static class CompanyFileSessionCache
    {
        private static readonly ConcurrentDictionary<string, ICompanyFile> Sessions = new ConcurrentDictionary<string, ICompanyFile>();

        public static void AddSession(string sessionToken, ICompanyFile companyFile)
        {
            Sessions[sessionToken] = companyFile;
        }

        public static ICompanyFile GetSession(string sessionToken)
        {
            ICompanyFile companyFile;
            return Sessions.TryGetValue(sessionToken, out companyFile) ? companyFile : null;
        }
    }
}
