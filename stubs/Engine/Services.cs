// Stand-in for the accounting engine's company file services and service factory
// (VALNEVIK.Huxley.API.Services.CompanyFile, .BusinessLayer.Framework.Utilities,
// .Service.Factory): creating a company file writes its XML document, upgrading rewrites
// the version it holds.
using System;
using System.IO;
using System.Xml.Linq;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.CompanyFile;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;

namespace VALNEVIK.Huxley.BusinessLayer.Framework.Utilities
{
    public interface IHuxleyConnectionInformation
    {
        IConnection CreateConnection();
    }

    public static class DatabaseInformationHelper
    {
        /// <summary>
        /// A .myox file is always opened; a SQL Express .mdf file only when that is allowed.
        /// </summary>
        public static IHuxleyConnectionInformation GetDatabaseInformation(string path, bool sqlExpressAllowed)
        {
            var extension = Path.GetExtension(path);
            var isSqlExpress = string.Equals(extension, ".mdf", StringComparison.OrdinalIgnoreCase);
            if (isSqlExpress ? !sqlExpressAllowed : !string.Equals(extension, ".myox", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"'{path}' is not a company file this server opens.");
            }

            return new ConnectionInformation(path);
        }

        private sealed class ConnectionInformation : IHuxleyConnectionInformation
        {
            private readonly string _path;

            public ConnectionInformation(string path)
            {
                _path = path;
            }

            public IConnection CreateConnection()
            {
                return new SqlCeConnection(_path);
            }
        }
    }
}

namespace VALNEVIK.Huxley.API.Services.CompanyFile
{
    public interface ISAPICompanyFileService
    {
        void CreateDatabase(NewCompanyFileSettings settings);

        void UpgradeDatabase(string path, string userName, string password, bool force);
    }

    public class SAPICompanyFileService : ISAPICompanyFileService
    {
        public static readonly Version RunningVersion = typeof(SAPICompanyFileService).Assembly.GetName().Version;

        public void CreateDatabase(NewCompanyFileSettings settings)
        {
            if (File.Exists(settings.DatabaseFileName))
            {
                throw new IOException($"The company file '{settings.DatabaseFileName}' already exists.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settings.DatabaseFileName)));
            using (var connection = new SqlCeConnection(settings.DatabaseFileName))
            {
                connection.Write(new XElement("CompanyFile",
                    new XAttribute("DataFileGuid", Guid.NewGuid()),
                    new XAttribute("Version", RunningVersion),
                    new XAttribute("FileKeyId", Guid.NewGuid()),
                    new XAttribute("FileCreationDate", DateTime.UtcNow)));
            }
        }

        /// <summary>
        /// Brings the file to the running version; force rewrites it even when it is current.
        /// </summary>
        public void UpgradeDatabase(string path, string userName, string password, bool force)
        {
            using (var connection = new SqlCeConnection(path))
            {
                var document = connection.Read();
                if (force || Version.Parse((string)document.Attribute("Version")) < RunningVersion)
                {
                    document.SetAttributeValue("Version", RunningVersion);
                    connection.Write(document);
                }
            }
        }
    }
}

namespace VALNEVIK.Huxley.Service.Factory
{
    public class ServerServiceFactoryManager : IServiceFactoryManager
    {
        public static readonly ServerServiceFactoryManager Instance = new ServerServiceFactoryManager();

        public object CreateService(Type serviceType, IApplication application, ICompanyFile companyFile)
        {
            if (serviceType == typeof(ISAPICompanyFileService))
            {
                return new SAPICompanyFileService();
            }

            if (serviceType == typeof(ILicenceService))
            {
                return new LicenceService((BusinessLayer.Core.CompanyFile)companyFile);
            }

            throw new NotSupportedException($"No service factory for {serviceType}.");
        }
    }
}
