/*
 * Serves WCF requests in cloud mode. It builds a company file from the caller's OAuth claims and
 * the ClientTime message header. It then returns either a service built by the injected factory or
 * a gateway resolved from IoC. Creation runs GetInstance(InstanceContext, Message),
 * GetCloudHostedInstance, GetCloudCompanyFile and then GetClaims, which reads the current thread
 * principal, so it must run after authentication has set that principal. On the factory path the
 * company file is tied to the instance context by a CompanyFileLifetime extension, and
 * ReleaseInstance disposes the service first and that company file afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.Cloud.Configuration;
using VALNEVIK.Huxley.CloudContext;
using VALNEVIK.Huxley.DataAccessLayer.Utilities;
using VALNEVIK.Huxley.Service.Gateway.API;
using VALNEVIK.Huxley.Services.API.Entities;
using VALNEVIK.Huxley.Utilities;
using ServiceContext = VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using VALNEVIK.RedisLogger.Batched;

namespace VALNEVIK.Huxley.ServiceModel.Server.Instance
{
	public class ServerInstanceProviderCloudOAuth : ServerInstanceProviderOAuthBase, IInstanceProvider
	{
		private static readonly ILogger DiagnosticsLogger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Optional; when null, GetCloudHostedInstance returns an IoC-resolved gateway instead of a
		/// factory-built service.
		/// </summary>
		private readonly Func<ICompanyFile, object> _serviceFactory;

		public ServerInstanceProviderCloudOAuth()
			: this(null)
		{
		}

		public ServerInstanceProviderCloudOAuth(Func<ICompanyFile, object> serviceFactory)
		{
			_serviceFactory = serviceFactory;
		}

		/// <summary>
		/// Only the overload taking a Message can work, because the company file needs that
		/// message's ClientTime header; this one always throws NotSupportedException.
		/// </summary>
		public object GetInstance(InstanceContext instanceContext)
		{
			// should never be called
			throw new NotSupportedException("ServerInstanceProviderCloudOAuth.GetInstance(InstanceContext instanceContext)");
		}

		public object GetInstance(InstanceContext instanceContext, Message message)
		{
			DiagnosticsLogger.Debug("GetInstance(InstanceContext, Message) called.");
			return GetCloudHostedInstance(instanceContext, message);
		}

		public void ReleaseInstance(InstanceContext instanceContext, object instance)
		{
			// The finally block runs even when the service's Dispose throws, so an attached
			// company file is still removed and disposed.
			try
			{
				var disposableInstance = instance as IDisposable;
				if (disposableInstance != null)
				{
					disposableInstance.Dispose();
				}
			}
			finally
			{
				DisposeAttachedCompanyFile(instanceContext);
			}
		}

		private object GetCloudHostedInstance(InstanceContext instanceContext, Message message)
		{
			// Built before choosing a path, so a bad ClientTime header or missing claims fail the
			// request before any service exists.
			var companyFile = GetCloudCompanyFile(message);

			if (_serviceFactory != null)
			{
				object serviceInstance;
				try
				{
					serviceInstance = _serviceFactory(companyFile);
				}
				catch
				{
					// The lifetime extension is not attached yet, so if the factory throws, the
					// company file has to be disposed here before rethrowing; nothing else would
					// reach it.
					DisposeCompanyFile(companyFile);
					throw;
				}
				// Registering the lifetime hands the company file to the instance context;
				// ReleaseInstance disposes it later through DisposeAttachedCompanyFile.
				instanceContext.Extensions.Add(new CompanyFileLifetime(companyFile));
				return serviceInstance;
			}

			// Gateway path: the company file is passed to the gateway as a named resolve argument
			// and no CompanyFileLifetime is attached, so DisposeAttachedCompanyFile finds nothing
			// for this context at release.
			var analyticsLogger = IoC.Resolve<IBatchLogger>();
			var cloudConfiguration = IoC.Resolve<ICloudConfiguration>();
			var gateway = IoC.Resolve<IGatewayService>(new Dictionary<string, object>
				{
					                                    {"application", companyFile.Application},
					                                    {"companyFile", companyFile},
					                                    {"userWasAlreadyLoggedIn", true},
					                                    {"tierMode", ServiceContext.TierMode.LocalCloud},
					                                    {"analyticsLogger", analyticsLogger},
					                                    {"instanceId", cloudConfiguration.RoleEnvironmentInstanceId},
					                                    {"deploymentId", cloudConfiguration.RoleEnvironmentDeploymentId}
				                                    });
			return gateway;
		}

		private static void DisposeAttachedCompanyFile(InstanceContext instanceContext)
		{
			if (instanceContext == null)
			{
				return;
			}

			// Null here means the instance did not come from the factory path, and release then
			// skips this step.
			var lifetime = instanceContext.Extensions.Find<CompanyFileLifetime>();
			if (lifetime == null)
			{
				return;
			}

			// Removing before disposing means a repeated release of the same context finds no
			// extension, so the file is not disposed a second time.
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

		/// <summary>
		/// Carries the company file on the instance context until release. Attach and Detach do
		/// nothing, so the file is disposed only when Dispose is called explicitly.
		/// </summary>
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
				// Clearing the field makes a second Dispose a no-op through DisposeCompanyFile's
				// null check.
				_companyFile = null;
			}
		}

		private ICompanyFile GetCloudCompanyFile(Message message)
		{
			const string headerName = "ClientTime";
			string headerValue = GetHeaderValue(message, headerName);

			DateTime clientTime;
			// A missing, empty or unparseable ClientTime header is rejected with
			// ArgumentNullException naming the header. For example, a value of "soon" fails
			// TryParse and throws before any claims are read.
			if (string.IsNullOrEmpty(headerValue) || !DateTime.TryParse(headerValue, out clientTime))
			{
				throw new ArgumentNullException(headerName, "Client Time is null or not a DateTime");
			}

			// The file's key data, product profile, database connection string, login session and
			// user all come from these claims, not from the message.
			CompanyUserClaimsOAuth claims = GetClaims();

			var fileKeyData = new VALNEVIK.Huxley.BusinessLayer.Entities.FileKeyData
				{
					FileKeyId = claims.FileKeyId,
					FileKey = claims.FileKey,
					FileCreationDate = claims.FileCreationDate
				};

			var productProfile = new VALNEVIK.Huxley.BusinessLayer.Framework.Core.ProductProfile
				{
					ComplianceRegion = claims.ComplianceRegion,
					ProductCode = claims.ProductCode,
					Level = claims.ProductLevel
				};

			var fileProfile = new VALNEVIK.Huxley.BusinessLayer.Entities.FileProfile
				{
					FileKeyData = fileKeyData,
					ProductProfile = productProfile
				};

			var builder = IoC.Resolve<ICloudApplicationBuilder>();
			// The licence is a new default ApplicationLicence and the connection is a retrying SQL
			// Azure connection. Build takes the parsed client time and the data file id, and
			// GetCompanyFile then picks the company file for the claimed user name.
			return builder.WithApplicationLicense(new VALNEVIK.Huxley.BusinessLayer.Framework.Core.ApplicationLicence())
				.WithConfigurationSetting(ConfigSettings)
				.WithLoginSession(claims.CompanyFileLoginSession)
				.WithConnection(GetConnection(claims.DbConnectionString))
				.WithFileProfile(fileProfile)
				.WithUIAccessFlags(claims.UIAccessFlags)
				.WithUserAuthenticationId(claims.UserAuthenticationId)
				.Build(clientTime, claims.CompanyDataFileId)
				.GetCompanyFile(claims.Username);
		}

		private static CompanyUserClaimsOAuth GetClaims()
		{
			// Reads whatever identity authentication placed on the calling thread, so this must
			// run on the request's own thread.
			var claimsIdentity = System.Threading.Thread.CurrentPrincipal.Identity as Microsoft.IdentityModel.Claims.IClaimsIdentity;

			if (claimsIdentity == null)
			{
				throw new InvalidOperationException("The current identity is not an IClaimsIdentity");
			}

			if (!claimsIdentity.IsAuthenticated)
			{
				throw new InvalidOperationException("The user is not authenticated.");
			}

			var claims = claimsIdentity.Claims;

			// if CompanyFileSessionId doesn't exist in the claims, throw HuxleySessionTimeoutException.
			// this exception will be passed back to the client.
			if (claims.All(c => c.ClaimType != "http://valnevik/CompanyFileSessionId"))
			{
				// Every claim type present is joined with ";" into the log entry, so the expired
				// session can be diagnosed from the log before the client receives
				// HuxleySessionTimeoutException.
				DiagnosticsLogger.Information("Huxley LoginSession has expired. CompanyFileSessionId doesn't exist in the Claims. ClaimTypes: {0}",
					claims.Select(c => c.ClaimType).ConvertToString(";"));
				throw new HuxleySessionTimeoutException();
			}

			return new CompanyUserClaimsOAuth(claims);
		}

		private VALNEVIK.Huxley.DataAccessLayer.Utilities.SqlAzureConnection GetConnection(string connectionString)
		{
			// The retry count and interval from HuxleyServicesConfig govern how opening the
			// database is retried.
			return new VALNEVIK.Huxley.DataAccessLayer.Utilities.SqlAzureConnection(connectionString, HuxleyServicesConfig.DatabaseOpenRetryCount, HuxleyServicesConfig.DatabaseOpenRetryIntervalMilliseconds);
		}
	}
}
