using System;
using System.Diagnostics;
using System.IO;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.ExceptionsHelper;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.API.Services.CompanyFile;
using VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService;
using VALNEVIK.Huxley.BusinessLayer.Framework.Utilities;
using VALNEVIK.Huxley.Utilities.FileSystem;
using VALNEVIK.Huxley.VersionIndependent.Utilities;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Library;

namespace VALNEVIK.Huxley.ServiceModel.Server.LibraryAccess
{
	/// <summary>
	/// WCF service that creates and upgrades company files and reads their data file GUID; every
	/// public method logs failures to the Application event log before rethrowing them wrapped as
	/// library exceptions.
	/// </summary>
	public class LibraryAccessService : ILibraryAccessService
	{
		private readonly IFileSystem _fileSystem;
		private readonly IApplication _application;
		private readonly ISAPICompanyFileService _companyFileService;
		private readonly Func<string, bool, IHuxleyConnectionInformation> _huxleyConnectionInformationFactory;
		private readonly INewCompanyFileSettingsHelper _settingsHelper;
		private readonly ILibraryUtilities _libraryUtilities;
		private const string LogName = "Application";
		private const string EventSource = "HuxleyLibraryAccessService";
		public const string FileIsNotLocatedInOperationFolderError = "Target filename '{0}' is not located in operation folder";
		public const string FileExtensionError = "Invalid file extension for operation: '{0}'";

		public LibraryAccessService(IApplication application, IFileSystem fileSystem = null, INewCompanyFileSettingsHelper settingsHelper = null, ISAPICompanyFileService companyFileService = null, Func<string, bool, IHuxleyConnectionInformation> huxleyConnectionInformationFactory = null, ILibraryUtilities libraryUtilities = null)
		{
			// Registers the event source on first construction so the later EventLog.WriteEntry
			// calls have a source; creating a source needs administrative rights, so construction
			// can fail under a restricted account.
			if (!EventLog.SourceExists(EventSource))
			{
				EventLog.CreateEventSource(new EventSourceCreationData(EventSource, LogName));
			}
			_application = application;
			_fileSystem = fileSystem ?? new FileSystem();
			_settingsHelper = settingsHelper ?? new NewCompanyFileSettingsHelper();
			// Left null on purpose: GetCompanyFileService then creates the service from the
			// application on each call.
			_companyFileService = companyFileService;
			_huxleyConnectionInformationFactory = huxleyConnectionInformationFactory ?? DatabaseInformationHelper.GetDatabaseInformation;
			_libraryUtilities = libraryUtilities ?? new LibraryUtilities();
		}

		/// <summary>
		/// Creates a new company file in the directory specified by the calling process
		/// </summary>
		/// <param name="libraryRootAbsolutePath">Absolute path of the VALNEVIK library folder</param>
		/// <param name="newCompanyFileSettings">string containing the settings required to create the new company file</param>
		/// <returns>the name of the created file</returns>
		public string CreateNewCompanyFile(string libraryRootAbsolutePath, string newCompanyFileSettings)
		{
			try
			{
                // Deserialize new company file settings from string data
                var settings = _settingsHelper.DeserializeFromString(newCompanyFileSettings);

				// Always use the same library root path as upgrade
				var fileName = _fileSystem.GetFileName(settings.DatabaseFileName);
				// A relative library path is only resolved when no sync file path is given;
				// otherwise DatabaseFileName is used as supplied.
				if (string.IsNullOrWhiteSpace(settings.SyncFileAbsolutePath))
				{
					// Leading backslashes are trimmed because Path.Combine returns the second
					// argument alone when it is rooted, e.g. Combine("Lib", "\\a.myox") gives
					// "\\a.myox".
					var combinedPath = _fileSystem.Combine(settings.LibraryRelativePath, fileName.TrimStart('\\'));
					settings.DatabaseFileName = _fileSystem.Combine(libraryRootAbsolutePath, combinedPath.TrimStart('\\'));
				}

				// Do expected folder operation verification
				var operationRootPath = _libraryUtilities.GetLibraryRoot(false);
				// An empty operation root turns the folder check off, so the file may then be
				// created anywhere.
				if (!string.IsNullOrWhiteSpace(operationRootPath))
				{
					// GetFullPath resolves ".." segments before the comparison, so a relative path
					// cannot step outside the root.
					ExceptionManager.ThrowOnFileNotInExpectedFolder(_fileSystem.GetFullPath(settings.DatabaseFileName), operationRootPath, FileIsNotLocatedInOperationFolderError);
				}

                // Create new company file
                GetCompanyFileService().CreateDatabase(settings);
                // Only the bare file name is returned to the caller, not the full path on the
                // server.
                settings.CreatedFilePath = fileName;

                return _settingsHelper.SerializeToString(settings);
            }
			catch (Exception ex)
			{
				EventLog.WriteEntry(EventSource, $"Caught Exception in CreateNewCompanyFile(): {ex}", EventLogEntryType.Error);
				// Rethrowing the wrapped exception keeps the service contract's error type, while
				// the full detail stays in the event log.
				throw ex.WrapLibraryException();
			}
		}

		/// <summary>
		/// Gets the DataFileGuid in the .myox file for the given .mse file
		/// </summary>
		/// <param name="syncFolderAbsolutePath">Absolute path of the sync folder containing the .mse file to look in</param>
		/// <param name="fileName">The name of the .mse file to look in</param>
		/// <returns>DataFileGuid in the. myox file</returns>
		public string GetSyncFileDataFileGuid(string syncFolderAbsolutePath, string fileName)
		{
			try
			{
				// Get path to .myox file based on .mse file
				var fileAbsolutePath = _fileSystem.Combine(syncFolderAbsolutePath, fileName);

				// The combined path is not checked against the library root here.
				return GetDataFileGuidInternal(fileAbsolutePath);
			}
			catch (Exception e)
			{
				EventLog.WriteEntry(EventSource, $"Caught Exception in GetSyncFileDataFileGuid(): {e}", EventLogEntryType.Error);
				throw e.WrapLibraryException();
			}
		}

		/// <summary>
		/// Gets the DataFileGuid in the given file
		/// </summary>
		/// <param name="fileAbsolutePath">Absolute path of the file</param>
		/// <returns>DataFileGuid in the file</returns>
		public string GetDataFileGuid(string fileAbsolutePath)
		{
			try
			{
				return GetDataFileGuidInternal(fileAbsolutePath);
			}
			catch (Exception e)
			{
				EventLog.WriteEntry(EventSource, $"Caught Exception in GetDataFileGuid(): {e}", EventLogEntryType.Error);
				throw e.WrapLibraryException();
			}
		}

		/// <summary>
		/// Returns the file's DataFileGuid, or Guid.Empty as a string when the licence holds none;
		/// throws FileNotFoundException before any connection is opened.
		/// </summary>
		private string GetDataFileGuidInternal(string fileAbsolutePath)
		{
			if (!_fileSystem.Exist(fileAbsolutePath))
			{
				throw new FileNotFoundException("Specified file not found", fileAbsolutePath);
			}

			// build connection info
			var connectionInfo = _huxleyConnectionInformationFactory(fileAbsolutePath, _application.ConfigurationSettings.SqlExpressAllowed);

			// Fetch the licence data for the specified connection
			using (var companyFile = _application.GetCompanyFileWithFileKeyData(connectionInfo.CreateConnection()))
			{
				// The company file is disposed when the using block ends, so the GUID value is
				// read inside it.
				ICompanyFileLicence fileLicence = _application.CreateService<ILicenceService>(companyFile).GetCompanyFileLicence();
				if (fileLicence.DataFileGuid != null)
				{
					return fileLicence.DataFileGuid.Value.ToString();
				}
			}

			// return empty GUID
			return Guid.Empty.ToString();
		}

		/// <summary>
		/// Upgrades the specified company file
		/// </summary>
		/// <param name="libraryRootAbsolutePath">Absolute path of the VALNEVIK library folder</param>
		/// <param name="companyFilePath">Library relative file path of the company file to upgrade</param>
		/// <param name="userName">Username with which to authenticate when upgrading</param>
		/// <param name="password">Password with which to authenticate when upgrading</param>
		public void UpgradeCompanyFile(string libraryRootAbsolutePath, string companyFilePath, string userName, string password)
		{
			try
			{
                //Do expected folder operation verification
                string targetFilePath = _fileSystem.Combine(libraryRootAbsolutePath, companyFilePath.TrimStart('\\'));
                // The same rules as CreateNewCompanyFile: an empty operation root skips both the
                // folder and the extension checks.
                var operationRootPath = _libraryUtilities.GetLibraryRoot(false);
                if (!string.IsNullOrWhiteSpace(operationRootPath))
                {
                    var fullPath = _fileSystem.GetFullPath(targetFilePath);
                    ExceptionManager.ThrowOnFileNotInExpectedFolder(fullPath, operationRootPath, FileIsNotLocatedInOperationFolderError);
                    Boolean sqlExpressAllowed;
                    // The SqlExpressAllowed app setting decides whether .mdf files are accepted besides .myox files
                    ConfigurationHelper.GetAppSettingValue("SqlExpressAllowed", out string sqlExpressAllowedSetting, true);
                    // A missing or unparsable setting counts as false, so only .myox is accepted.
                    if (bool.TryParse(sqlExpressAllowedSetting, out sqlExpressAllowed) && sqlExpressAllowed)
                    {
                        ExceptionManager.ThrowOnUnexpectedFileExtensions(fullPath, new string[] { ".myox", ".mdf" }, FileExtensionError);
                    }
                    else 
                    {
                        ExceptionManager.ThrowOnUnexpectedFileExtension(fullPath, ".myox", FileExtensionError);
                    }
                }
                // The unresolved target path is passed on; only its resolved form was checked.
                GetCompanyFileService().UpgradeDatabase(targetFilePath, userName, password, true);
			}
			catch (Exception e)
			{
				EventLog.WriteEntry(EventSource, $"Caught Exception in UpgradeCompanyFile(): {e}", EventLogEntryType.Error);
				throw e.WrapLibraryException();
			}
		}

		private ISAPICompanyFileService GetCompanyFileService()
		{
			return _companyFileService ?? (ISAPICompanyFileService) _application.CreateService(typeof (ISAPICompanyFileService));
		}
	}
}
