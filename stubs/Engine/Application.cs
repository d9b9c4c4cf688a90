// Stand-in for the accounting engine's application and licences (VALNEVIK.Huxley.API.Core,
// .Context, .API.Security.Licensing, .BusinessLayer.Framework.Core): the engine would outgrow
// all its callers, so an application here only hands out the few services this server uses.
using System;
using System.Xml.Linq;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;

namespace VALNEVIK.Huxley.API.Core
{
    public interface IApplication
    {
        IHuxleyConfigurationSettings ConfigurationSettings { get; }

        ICompanyFile GetCompanyFileWithFileKeyData(IConnection connection);

        T CreateService<T>(ICompanyFile companyFile);

        object CreateService(Type serviceType);
    }

    public interface ICompanyFile : IDisposable
    {
        IApplication Application { get; }

        Guid DataFileGuid { get; }

        string UserName { get; }
    }
}

namespace VALNEVIK.Huxley.API.Services.Core
{
    public interface IServiceFactoryManager
    {
        object CreateService(Type serviceType, API.Core.IApplication application, API.Core.ICompanyFile companyFile);
    }
}

namespace VALNEVIK.Huxley.API.Security.Licensing
{
    public interface IApplicationLicence
    {
        Version ProductVersion { get; }
    }

    public interface ICompanyFileLicence
    {
        Guid? DataFileGuid { get; }
    }

    public interface ILicenceService
    {
        ICompanyFileLicence GetCompanyFileLicence();
    }
}

namespace VALNEVIK.Huxley.BusinessLayer.Framework.Core
{
    /// <summary>
    /// The licence the client sends, as &lt;ApplicationLicence&gt;&lt;ProductVersion&gt;1.0.0.0&lt;/ProductVersion&gt;&lt;/ApplicationLicence&gt;.
    /// </summary>
    public class ApplicationLicence : IApplicationLicence
    {
        public Version ProductVersion { get; set; } = typeof(ApplicationLicence).Assembly.GetName().Version;

        public static ApplicationLicence FromXml(string xml)
        {
            return new ApplicationLicence { ProductVersion = Version.Parse((string)XElement.Parse(xml).Element("ProductVersion")) };
        }
    }

    public class ProductProfile
    {
        public int ComplianceRegion { get; set; }
        public int ProductCode { get; set; }
        public int Level { get; set; }
    }
}

namespace VALNEVIK.Huxley.Context
{
    using VALNEVIK.Huxley.API.Core;
    using VALNEVIK.Huxley.BusinessLayer.Core;
    using VALNEVIK.Huxley.Utilities.ServiceContext;

    public class Application : IApplication
    {
        private readonly IServiceFactoryManager _serviceFactoryManager;
        private readonly FileProfileRepository _fileProfileRepository;

        public Application(IServiceFactoryManager serviceFactoryManager, IApplicationLicence licence, IHuxleyConfigurationSettings configurationSettings, FileProfileRepository fileProfileRepository)
        {
            _serviceFactoryManager = serviceFactoryManager;
            _fileProfileRepository = fileProfileRepository;
            ConfigurationSettings = configurationSettings;
        }

        public IHuxleyConfigurationSettings ConfigurationSettings { get; }

        public DateTime? ClientTime { get; set; }

        public ICompanyFile GetCompanyFileWithFileKeyData(IConnection connection)
        {
            using (var unitOfWork = new UnitOfWorkProvider().GetUnitOfWork(connection, true))
            {
                return new CompanyFile(this, connection, new LocalServiceContext(), fileProfile: _fileProfileRepository.GetCompanyFileProfile(unitOfWork));
            }
        }

        public T CreateService<T>(ICompanyFile companyFile)
        {
            return (T)_serviceFactoryManager.CreateService(typeof(T), this, companyFile);
        }

        public object CreateService(Type serviceType)
        {
            return _serviceFactoryManager.CreateService(serviceType, this, null);
        }
    }
}

namespace VALNEVIK.Huxley.Utilities.ServiceContext
{
    public enum TierMode
    {
        Old,
        ServerTierGateway,
        LocalCloud,
        IwsDirect
    }

    public class LocalServiceContext
    {
    }
}
