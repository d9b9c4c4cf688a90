// Stand-in for the accounting engine's company file and its data access
// (VALNEVIK.Huxley.BusinessLayer.*, .DataAccessLayer.Utilities, .Services.API.Entities): a
// company file here is a small XML document at its path holding its data file GUID, its
// version and its file profile, which the connections read and write.
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.BusinessLayer.Entities;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.DataAccessLayer.Utilities
{
    public interface IConnection : IDisposable
    {
        string DataSource { get; }

        XElement Read();

        void Write(XElement document);
    }

    /// <summary>
    /// Reading the document opens the connection, which is then cached for the thread. Each read
    /// or write opens the file only for its own length, so disposing the connection at the end of
    /// a call leaves it usable by the next, as with a pooled connection.
    /// </summary>
    public abstract class FileConnection : IConnection
    {
        protected FileConnection(string dataSource)
        {
            DataSource = dataSource;
        }

        public string DataSource { get; }

        public virtual XElement Read()
        {
            var document = XElement.Load(DataSource);
            TlsDbConnectionCache.CacheConnection(this);
            return document;
        }

        public void Write(XElement document)
        {
            document.Save(DataSource);
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeConnection : FileConnection
    {
        public SqlCeConnection(string path)
            : base(path)
        {
        }
    }

    /// <summary>
    /// Opens the document named by the connection string's Data Source, retrying on I/O errors.
    /// </summary>
    public class SqlAzureConnection : FileConnection
    {
        private readonly int _retryCount;
        private readonly int _retryIntervalMilliseconds;

        public SqlAzureConnection(string connectionString, int retryCount, int retryIntervalMilliseconds)
            : base(GetDataSource(connectionString))
        {
            _retryCount = retryCount;
            _retryIntervalMilliseconds = retryIntervalMilliseconds;
        }

        public override XElement Read()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return base.Read();
                }
                catch (IOException) when (attempt < _retryCount)
                {
                    Thread.Sleep(_retryIntervalMilliseconds);
                }
            }
        }

        private static string GetDataSource(string connectionString)
        {
            object dataSource;
            return new DbConnectionStringBuilder { ConnectionString = connectionString }.TryGetValue("Data Source", out dataSource) ? (string)dataSource : null;
        }
    }

    public interface IUnitOfWork : IDisposable
    {
        IConnection Connection { get; }
    }

    public class UnitOfWorkProvider
    {
        public IUnitOfWork GetUnitOfWork(IConnection connection, bool readOnly)
        {
            return new UnitOfWork(connection);
        }

        private sealed class UnitOfWork : IUnitOfWork
        {
            public UnitOfWork(IConnection connection)
            {
                Connection = connection;
            }

            public IConnection Connection { get; }

            public void Dispose()
            {
            }
        }
    }
}

namespace VALNEVIK.Huxley.Services.API.Entities
{
    public interface ISAPIFileProfile
    {
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Entities
{
    public class FileKeyData
    {
        public Guid FileKeyId { get; set; }
        public byte[] FileKey { get; set; }
        public DateTime FileCreationDate { get; set; }
    }

    public class FileProfile : ISAPIFileProfile
    {
        public FileKeyData FileKeyData { get; set; }
        public ProductProfile ProductProfile { get; set; }
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Repositories
{
    public class FileProfileRepository
    {
        public ISAPIFileProfile GetCompanyFileProfile(IUnitOfWork unitOfWork)
        {
            var document = unitOfWork.Connection.Read();
            return new FileProfile
            {
                FileKeyData = new FileKeyData
                {
                    FileKeyId = (Guid?)document.Attribute("FileKeyId") ?? Guid.Empty,
                    FileCreationDate = (DateTime?)document.Attribute("FileCreationDate") ?? DateTime.MinValue
                },
                ProductProfile = new ProductProfile
                {
                    ComplianceRegion = (int?)document.Attribute("ComplianceRegion") ?? 0,
                    ProductCode = (int?)document.Attribute("ProductCode") ?? 0,
                    Level = (int?)document.Attribute("ProductLevel") ?? 0
                }
            };
        }
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Core
{
    public class CompanyFile : ICompanyFile
    {
        private readonly ICompanyFileLicence _licence;

        public CompanyFile(IApplication application, IConnection connection, LocalServiceContext serviceContext, ICompanyFileLicence licence = null, ISAPIFileProfile fileProfile = null, string userName = null, IServiceFactoryManager serviceFactoryManager = null)
        {
            Application = application;
            Connection = connection;
            FileProfile = fileProfile;
            UserName = userName;
            _licence = licence;
        }

        public IApplication Application { get; }

        public IConnection Connection { get; }

        public ISAPIFileProfile FileProfile { get; }

        public string UserName { get; }

        public Guid DataFileGuid => (_licence ?? new LicenceService(this).GetCompanyFileLicence()).DataFileGuid ?? Guid.Empty;

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
            Connection.Dispose();
        }
    }

    public class CompanyFileLicence : ICompanyFileLicence
    {
        public CompanyFileLicence(Guid? dataFileGuid)
        {
            DataFileGuid = dataFileGuid;
        }

        public Guid? DataFileGuid { get; }
    }

    public class LicenceService : ILicenceService
    {
        private readonly CompanyFile _companyFile;

        public LicenceService(CompanyFile companyFile)
        {
            _companyFile = companyFile;
        }

        public ICompanyFileLicence GetCompanyFileLicence()
        {
            return new CompanyFileLicence(((string)_companyFile.Connection.Read().Attribute("DataFileGuid")).AsGuid());
        }
    }
}
