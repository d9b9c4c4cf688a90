/*
 * Tests for the library access service, which creates, reads and upgrades company files only
 * inside a library root folder. CreateService builds the service through its instance provider
 * with a licence header. Each failure the service reports as an ExceptionDetail fault is also
 * written to the event log, which Mono sends to .log files in a folder picked per run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Linq;
using VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService;
using VALNEVIK.Huxley.BusinessLayer.Framework.Utilities;
using VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    public class LibraryAccessTests
    {
        /// <summary>
        /// One folder for each test run, so the log files read later come only from this run.
        /// </summary>
        private static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "huxley-eventlog-" + Guid.NewGuid().ToString("N"));
        private readonly NewCompanyFileSettingsHelper _settingsHelper = new NewCompanyFileSettingsHelper();

        public LibraryAccessTests()
        {
            // The "local:" form makes Mono write event log entries as files in that folder, and
            // the constructor sets it before every test.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        }

        [Fact]
        public void CreateNewCompanyFile_CreatesTheFileUnderTheRootAndReturnsItsBareName()
        {
            var name = Guid.NewGuid().ToString("N") + ".myox";

            // The library-relative path "Sub" puts the file below the root, but the result returns
            // only the bare file name.
            var created = _settingsHelper.DeserializeFromString(CreateService().CreateNewCompanyFile(TestSupport.LibraryRoot, Settings("Sub", name)));

            Assert.Equal(name, created.CreatedFilePath);
            Assert.True(File.Exists(Path.Combine(TestSupport.LibraryRoot, "Sub", name)));
        }

        [Fact]
        public void GetDataFileGuid_ReadsTheGuidTheFileHolds()
        {
            // The helper returns the new file's name, relative to the library root, and hands back
            // the GUID stored in it.
            var name = TestSupport.CreateCompanyFile(out var dataFileGuid);
            var service = CreateService();

            // One call takes a full path, the other a root and a name; both read the same stored
            // GUID.
            Assert.Equal(dataFileGuid.ToString(), service.GetDataFileGuid(Path.Combine(TestSupport.LibraryRoot, name)));
            Assert.Equal(dataFileGuid.ToString(), service.GetSyncFileDataFileGuid(TestSupport.LibraryRoot, name));
        }

        [Fact]
        public void UpgradeCompanyFile_BringsTheFileToTheRunningVersion()
        {
            var path = Path.Combine(TestSupport.LibraryRoot, TestSupport.CreateCompanyFile(out _));
            // Lowering the stored Version attribute makes the file older than the server, so the
            // upgrade has work to do.
            SetVersion(path, "0.9.0.0");

            CreateService().UpgradeCompanyFile(TestSupport.LibraryRoot, Path.GetFileName(path), "Administrator", string.Empty);

            // After the upgrade the file's root Version attribute equals the running server
            // version.
            Assert.Equal(TestSupport.ServerVersion.ToString(), (string)XElement.Load(path).Attribute("Version"));
        }

        [Fact]
        public void LibraryAccess_RefusesFilesOutsideTheRootOrOfAnotherKindAndLogsEachFailure()
        {
            var service = CreateService();
            // A ".." relative path leaves the library root, and the fault message says the file is
            // not in the operation folder.
            var outside = Assert.Throws<FaultException<ExceptionDetail>>(() => service.CreateNewCompanyFile(TestSupport.LibraryRoot, Settings("..", "outside.myox")));
            Assert.Contains("is not located in operation folder", outside.Detail.Message);

            var sqlExpressFile = Path.GetFileNameWithoutExtension(TestSupport.CreateCompanyFile(out _)) + ".mdf";
            // Creating with a .mdf name succeeds, but the upgrade then refuses that extension
            // while the setting is off.
            service.CreateNewCompanyFile(TestSupport.LibraryRoot, Settings(string.Empty, sqlExpressFile));
            var wrongKind = Assert.Throws<FaultException<ExceptionDetail>>(() => service.UpgradeCompanyFile(TestSupport.LibraryRoot, sqlExpressFile, "Administrator", string.Empty));
            Assert.Contains("Invalid file extension", wrongKind.Detail.Message);
            // The same upgrade runs again in a second domain where SqlExpressAllowed is "true".
            WithAppSetting("SqlExpressAllowed", "true", sqlExpressFile);

            var connectionsOpened = 0;
            var checkedService = new LibraryAccessService(CreateApplication(),
                huxleyConnectionInformationFactory: (path, sqlExpressAllowed) => { connectionsOpened++; return DatabaseInformationHelper.GetDatabaseInformation(path, sqlExpressAllowed); });
            var missing = Assert.Throws<FaultException<ExceptionDetail>>(() => checkedService.GetDataFileGuid(Path.Combine(TestSupport.LibraryRoot, "missing.myox")));
            Assert.Equal(typeof(FileNotFoundException).FullName, missing.Detail.Type);
            // A missing file faults as FileNotFoundException before any connection is opened.
            Assert.Equal(0, connectionsOpened);

            // Each of the three failures above has to appear as a service entry in the event log
            // files.
            var logged = Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).Where(entry => entry.Contains("HuxleyLibraryAccessService")).ToList();
            Assert.Contains(logged, entry => entry.Contains("Caught Exception in CreateNewCompanyFile()"));
            Assert.Contains(logged, entry => entry.Contains("Caught Exception in UpgradeCompanyFile()"));
            Assert.Contains(logged, entry => entry.Contains("Caught Exception in GetDataFileGuid()"));
        }

        /// <summary>
        /// Creates the service as LibraryAccessInstanceProvider does for a call to a library
        /// access host; Mono's WCF can't build that host, so a bare host carries its description.
        /// </summary>
        private static LibraryAccessService CreateService()
        {
            // The licence header is required when the provider builds the service from a request.
            var message = TestSupport.RequestMessage(new Dictionary<string, string> { { "ApplicationLicenceXml", TestSupport.LicenceXml() } });
            return (LibraryAccessService)new LibraryAccessInstanceProvider().GetInstance(new InstanceContext(new LibraryAccessDescriptionHost()), message);
        }

        private static API.Core.IApplication CreateApplication()
        {
            // A default licence, mostly empty configuration settings and a fresh file-profile
            // repository, enough for the service to construct.
            return new Context.Application(Service.Factory.ServerServiceFactoryManager.Instance, new BusinessLayer.Framework.Core.ApplicationLicence(),
                new Context.HuxleyConfigurationSettings(null, 0, null, null, false, null, null, null, false, null, null, null, null, null, null, null), new BusinessLayer.Repositories.FileProfileRepository());
        }

        private string Settings(string libraryRelativePath, string fileName)
        {
            // The settings travel as a serialized string, the form the service accepts.
            return _settingsHelper.SerializeToString(new NewCompanyFileSettings { DatabaseFileName = fileName, LibraryRelativePath = libraryRelativePath });
        }

        private static void SetVersion(string path, string version)
        {
            var document = XElement.Load(path);
            document.SetAttributeValue("Version", version);
            document.Save(path);
        }

        /// <summary>
        /// Mono can't reread the configuration file, so the action runs in an application domain
        /// whose configuration holds the setting.
        /// </summary>
        private static void WithAppSetting(string key, string value, string companyFile)
        {
            var document = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Single requires exactly one add element with this key; otherwise it throws.
            document.Descendants("add").Single(setting => (string)setting.Attribute("key") == key).SetAttributeValue("value", value);
            var configurationFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            document.Save(configurationFile);
            // The new domain shares the base directory, so it loads the same assemblies but reads
            // the rewritten configuration.
            var domain = AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configurationFile });
            try
            {
                // DoCallBack takes a parameterless delegate, so the file name goes across through
                // domain data.
                domain.SetData("CompanyFile", companyFile);
                domain.DoCallBack(UpgradeCompanyFileInDomain);
            }
            finally
            {
                // The domain is unloaded even when the callback throws.
                AppDomain.Unload(domain);
            }
        }

        private static void UpgradeCompanyFileInDomain()
        {
            // Runs inside the second domain, so CreateService builds a service that reads that
            // domain's configuration.
            CreateService().UpgradeCompanyFile(TestSupport.LibraryRoot, (string)AppDomain.CurrentDomain.GetData("CompanyFile"), "Administrator", string.Empty);
        }

        /// <summary>
        /// Host with a description and no endpoints: it has no base addresses and no implemented
        /// contracts, and its service type is LibraryAccessService.
        /// </summary>
        private sealed class LibraryAccessDescriptionHost : ServiceHostBase
        {
            public LibraryAccessDescriptionHost()
            {
                InitializeDescription(new UriSchemeKeyedCollection());
            }

            protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> implementedContracts)
            {
                implementedContracts = new Dictionary<string, ContractDescription>();
                return new ServiceDescription { ServiceType = typeof(LibraryAccessService) };
            }
        }
    }
}
