/*
 * Serves WCF requests in network mode, where the client names the licence and company file in
 * message headers rather than claims. GetNetworkHostedInstance reads the ApplicationLicenceXml,
 * CompanyFile, SessionToken and ClientTime headers and rejects a licence whose product version
 * differs from this assembly's. It then builds an Application and takes the company file either
 * from a path under the library root or from the session cache by token. With a service factory it
 * returns the factory's service; otherwise it returns a GatewayService in direct tier mode.
 * ReleaseInstance disposes what this provider owns and then releases the connection held in
 * TlsDbConnectionCache.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Security.Licensing;
using VALNEVIK.Huxley.BusinessLayer.Core;
using VALNEVIK.Huxley.BusinessLayer.Framework.Core;
using VALNEVIK.Huxley.BusinessLayer.Repositories;
using VALNEVIK.Huxley.Context;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.Service.Factory;
using VALNEVIK.Huxley.Service.Gateway.Service;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.FileSystem;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using ServiceContext = VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using ApplicationLicence = VALNEVIK.Huxley.BusinessLayer.Framework.Core.ApplicationLicence;
using CompanyFile = VALNEVIK.Huxley.BusinessLayer.Core.CompanyFile;
using FileProfileRepository = VALNEVIK.Huxley.BusinessLayer.Repositories.FileProfileRepository;

namespace VALNEVIK.Huxley.ServiceModel.Server.Instance
{
	public class ServerInstanceProviderNetworkModeOAuth : ServerInstanceProviderOAuthBase, IInstanceProvider
	{
		private static readonly ILogger DiagnosticsLogger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Filled lazily by LibraryRoot and kept for the process. A null from LibraryPathHelper is
		/// not kept, so it is looked up again on the next access.
		/// </summary>
		private static string _libraryRoot;
		/// <summary>
		/// Version of the executing assembly; ValidateVersion requires exact equality with the
		/// client licence's ProductVersion.
		/// </summary>
		private static readonly System.Version Version = Assembly.GetExecutingAssembly().GetName().Version;
		/// <summary>
		/// When set, only typed wire services are built and a company file is mandatory; when null,
		/// a GatewayService is returned.
		/// </summary>
		private readonly Func<ICompanyFile, object> _serviceFactory;

		private static string LibraryRoot
		{
			get { return _libraryRoot ?? (_libraryRoot = new LibraryPathHelper().LibraryRoot); }
		}

		public ServerInstanceProviderNetworkModeOAuth()
			: this(null)
		{
		}

		public ServerInstanceProviderNetworkModeOAuth(Func<ICompanyFile, object> serviceFactory)
		{
			_serviceFactory = serviceFactory;
		}

		public object GetInstance(InstanceContext instanceContext)
		{
			DiagnosticsLogger.Debug("GetInstance(InstanceContext) called.");
			// Sends a null message down the same path as the overload that takes a message.
			return GetNetworkHostedInstance(instanceContext, null);
		}

		public object GetInstance(InstanceContext instanceContext, Message message)
		{
			DiagnosticsLogger.Debug("GetInstance(InstanceContext, Message) called.");
			return GetNetworkHostedInstance(instanceContext, message);
		}

		public void ReleaseInstance(InstanceContext instanceContext, object instance)
		{
			try
			{
				// Only factory-built services are disposed here; GatewayService instances are not.
				if (_serviceFactory != null)
				{
					var disposableInstance = instance as IDisposable;
					if (disposableInstance != null)
					{
						disposableInstance.Dispose();
					}
				}
			}
			finally
			{
				DisposeAttachedCompanyFile(instanceContext);
				// Runs on every release, even when the disposal above throws: the connection in
				// TlsDbConnectionCache is taken out and disposed if one was there.
				var connection = TlsDbConnectionCache.ReleaseConnection();
				if (connection != null)
				{
					connection.Dispose();
				}
			}
		}

		private object GetNetworkHostedInstance(InstanceContext instanceContext, Message message)
		{
			DiagnosticsLogger.Debug("GetNetworkHostedInstance(Message) called.");
			// validate version
			var appLicenceXml = GetHeaderValue(message, "ApplicationLicenceXml");
			var companyFileAbsolutePath = GetHeaderValue(message, "CompanyFile");
			var sessionToken = GetHeaderValue(message, "SessionToken");
			DateTime clientTime;
			// Unlike the cloud provider, a missing or unparseable ClientTime is allowed here. It
			// leaves hasClientTime false and the application's ClientTime null.
			var hasClientTime = DateTime.TryParse(GetHeaderValue(message, "ClientTime"), out clientTime);
			var appLicence = ApplicationLicence.FromXml(appLicenceXml);

			// Any difference at all, even in the revision part alone, throws
			// HuxleyVersionException before the company file is opened.
			ValidateVersion(appLicence.ProductVersion);

			var application = new Application(ServerServiceFactoryManager.Instance, appLicence, ConfigSettings, new FileProfileRepository())
				{
					ClientTime = hasClientTime ? (DateTime?) clientTime : null
				};

			// get company file
			var companyFile = string.IsNullOrWhiteSpace(companyFileAbsolutePath) ? null : GetLocalCompanyFile(application, sessionToken, companyFileAbsolutePath);
			// A blank CompanyFile header gives a null company file. That null is passed to the
			// gateway as it is, but it is rejected on the factory path.
			if (_serviceFactory != null)
			{
				if (companyFile == null)
				{
					throw new InvalidOperationException("A company file is required to create a typed wire service.");
				}

				// Only a file opened from a path, with no session token, belongs to this request.
				// A file taken from the session cache is never attached for disposal or disposed
				// on failure.
				var disposeCompanyFile = string.IsNullOrEmpty(sessionToken);
				try
				{
					var serviceInstance = _serviceFactory(companyFile);
					// Without an instance context there is nowhere to attach the lifetime, so the
					// file is not registered for disposal at release.
					if (disposeCompanyFile && instanceContext != null)
					{
						instanceContext.Extensions.Add(new CompanyFileLifetime(companyFile));
					}
					return serviceInstance;
				}
				catch
				{
					if (disposeCompanyFile)
					{
						DisposeCompanyFile(companyFile);
					}
					throw;
				}
			}

			// The third argument is true exactly when a SessionToken header was supplied.
			return new GatewayService(application, companyFile, !string.IsNullOrWhiteSpace(sessionToken), ServiceContext.TierMode.IwsDirect);
		}

		private static void DisposeAttachedCompanyFile(InstanceContext instanceContext)
		{
			if (instanceContext == null)
			{
				return;
			}

			var lifetime = instanceContext.Extensions.Find<CompanyFileLifetime>();
			if (lifetime == null)
			{
				return;
			}

			instanceContext.Extensions.Remove(lifetime);
			lifetime.Dispose();
		}

		private static void DisposeCompanyFile(ICompanyFile companyFile)
		{
			if (companyFile == null)
			{
				return;
			}

			companyFile.Dispose();
		}

		private sealed class CompanyFileLifetime : IExtension<InstanceContext>, IDisposable
		{
			private ICompanyFile _companyFile;

			public CompanyFileLifetime(ICompanyFile companyFile)
			{
				_companyFile = companyFile;
			}

			public void Attach(InstanceContext owner)
			{
			}

			public void Detach(InstanceContext owner)
			{
			}

			public void Dispose()
			{
				DisposeCompanyFile(_companyFile);
				_companyFile = null;
			}
		}

		private static void ValidateVersion(System.Version version)
		{
			if (Version != version)
			{
				throw new HuxleyVersionException(version, Version);
			}
		}
		/// <summary>
		/// Without a session key, the file at libraryPath is opened as a SqlCe-backed CompanyFile;
		/// its file profile is read first and its licence is null. With a key, the file must
		/// already be in CompanyFileSessionCache, and a missing entry is reported as
		/// HuxleySessionTimeoutException.
		/// </summary>
		private static ICompanyFile GetLocalCompanyFile(IApplication application, string sessionKey, string libraryPath)
		{
			if (string.IsNullOrEmpty(sessionKey))
			{
				var libraryAbsolutePath = GetAbsoluteLibraryPath(libraryPath);
				ICompanyFileLicence licence;
				ISAPIFileProfile profile;
				GetLocalKeyFileData(libraryAbsolutePath, out profile, out licence);
				return new CompanyFile(application, new SqlCeConnection(libraryAbsolutePath), new LocalServiceContext(), licence, profile, null, null);
			}

			var companyFile = CompanyFileSessionCache.GetSession(sessionKey);
			if (companyFile == null)
			{
				throw new HuxleySessionTimeoutException();
			}
			return companyFile;
		}

		/// <summary>
		/// Gets the library absolute path.
		/// </summary>
		/// <param name="libraryRelativePath">The library relative path.</param>
		/// <returns>the absolute library path</returns>
		private static string GetAbsoluteLibraryPath(string libraryRelativePath)
		{
			// For example, \Clients\a.myox becomes Path.Combine(LibraryRoot, "Clients\a.myox"),
			// while a UNC path or C:\Data\a.myox keeps its value. All three then go through
			// EnsureInsideLibraryRoot.
			var libraryAbsolutePath = libraryRelativePath;
			// A path with one leading backslash counts as library-relative even though Windows
			// treats it as rooted; a UNC path is kept as given.
			if (!libraryRelativePath.StartsWith("\\\\") && (libraryRelativePath.StartsWith("\\") || !Path.IsPathRooted(libraryRelativePath)))
			{
				// relative path only -- make it absolute
				libraryAbsolutePath = Path.Combine(LibraryRoot, libraryRelativePath.TrimStart('\\'));
			}

			// Rooted and UNC paths skip the combine step, so this check is what keeps them under
			// the library root.
			EnsureInsideLibraryRoot(libraryAbsolutePath);
			return libraryAbsolutePath;
		}

		private static void EnsureInsideLibraryRoot(string path)
		{
			// An empty or whitespace library root turns the check off entirely.
			if (string.IsNullOrWhiteSpace(LibraryRoot))
			{
				return;
			}

			// The trailing separator stops prefix matches on sibling folders: with root C:\Lib,
			// the path C:\Library\a.myox does not start with C:\Lib\ and is rejected. GetFullPath
			// resolves .. segments before the case-insensitive comparison.
			var root = Path.GetFullPath(LibraryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				throw new UnauthorizedAccessException(string.Format("Company file '{0}' is not located in the library folder", path));
			}
		}

		private static void GetLocalKeyFileData(string libraryPath, out ISAPIFileProfile fileProfile, out ICompanyFileLicence licence)
		{
			// No licence is read from the local file, so callers always receive null.
			licence = null;

			var conn = new SqlCeConnection(libraryPath);
			// A separate SqlCe connection on the same path is used only to read the company file
			// profile through a unit of work.
			using (var unitOfWork = new UnitOfWorkProvider().GetUnitOfWork(conn, true))
			{
				fileProfile = new FileProfileRepository().GetCompanyFileProfile(unitOfWork);
			}
		}
	}
}
