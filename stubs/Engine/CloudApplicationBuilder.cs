// Stand-in for the accounting engine's cloud application builder (VALNEVIK.Huxley.CloudContext):
// builds an application for the company file named by a login's claims.
using System;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.BusinessLayer;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.CloudContext
{
    public interface ICloudApplicationBuilder
    {
        ICloudApplicationBuilder WithIoCContainer(IIocContainer container);
        ICloudApplicationBuilder WithApplicationLicense(ApplicationLicence licence);
        ICloudApplicationBuilder WithApplicationLicenseXml(string licenceXml);
        ICloudApplicationBuilder WithConfigurationSetting(IHuxleyConfigurationSettings configurationSettings);
        ICloudApplicationBuilder WithLoginSession(Guid loginSessionId);
        ICloudApplicationBuilder WithConnection(IConnection connection);
        ICloudApplicationBuilder WithFileProfile(ISAPIFileProfile fileProfile);
        ICloudApplicationBuilder WithUIAccessFlags(int uiAccessFlags);
        ICloudApplicationBuilder WithUserAuthenticationId(Guid userAuthenticationId);
        CloudApplication Build(DateTime clientTime, Guid dataFileGuid);
    }

    /// <summary>
    /// The login session, access flags, user id and container serve the full engine's services;
    /// nothing here reads them.
    /// </summary>
    public class CloudApplicationBuilder : ICloudApplicationBuilder
    {
        private ApplicationLicence _licence = new ApplicationLicence();
        private IHuxleyConfigurationSettings _configurationSettings;
        private IConnection _connection;
        private ISAPIFileProfile _fileProfile;

        public ICloudApplicationBuilder WithIoCContainer(IIocContainer container) => this;

        public ICloudApplicationBuilder WithApplicationLicense(ApplicationLicence licence)
        {
            _licence = licence;
            return this;
        }

        public ICloudApplicationBuilder WithApplicationLicenseXml(string licenceXml) => WithApplicationLicense(ApplicationLicence.FromXml(licenceXml));

        public ICloudApplicationBuilder WithConfigurationSetting(IHuxleyConfigurationSettings configurationSettings)
        {
            _configurationSettings = configurationSettings;
            return this;
        }

        public ICloudApplicationBuilder WithLoginSession(Guid loginSessionId) => this;

        public ICloudApplicationBuilder WithConnection(IConnection connection)
        {
            _connection = connection;
            return this;
        }

        public ICloudApplicationBuilder WithFileProfile(ISAPIFileProfile fileProfile)
        {
            _fileProfile = fileProfile;
            return this;
        }

        public ICloudApplicationBuilder WithUIAccessFlags(int uiAccessFlags) => this;

        public ICloudApplicationBuilder WithUserAuthenticationId(Guid userAuthenticationId) => this;

        public CloudApplication Build(DateTime clientTime, Guid dataFileGuid)
        {
            return new CloudApplication(_licence, _configurationSettings, _connection, _fileProfile, dataFileGuid) { ClientTime = clientTime };
        }
    }

    /// <summary>
    /// An empty data file GUID means the company file's own GUID is read from its document.
    /// </summary>
    public class CloudApplication : Application
    {
        private readonly IConnection _connection;
        private readonly ISAPIFileProfile _fileProfile;
        private readonly Guid _dataFileGuid;

        public CloudApplication(ApplicationLicence licence, IHuxleyConfigurationSettings configurationSettings, IConnection connection, ISAPIFileProfile fileProfile, Guid dataFileGuid)
            : base(ServerServiceFactoryManager.Instance, licence, configurationSettings, new FileProfileRepository())
        {
            _connection = connection;
            _fileProfile = fileProfile;
            _dataFileGuid = dataFileGuid;
        }

        public ICompanyFile GetCompanyFile(string userName)
        {
            var licence = _dataFileGuid == Guid.Empty ? null : new CompanyFileLicence(_dataFileGuid);
            return new CompanyFile(this, _connection, new LocalServiceContext(), licence, _fileProfile, userName);
        }
    }
}
