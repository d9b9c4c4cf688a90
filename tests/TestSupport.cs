/*
 * Shared test helpers. One creates a fresh company file in the library root, and another builds
 * the network SOAP headers: licence XML with a product version, the company file, the client time
 * and an optional session token. Call sends one operation over BasicHttpBinding with those headers
 * in the header namespace, plus optional HTTP headers. RequestMessage builds a bare message with
 * the same headers for calling instance providers directly. The assembly attribute turns off
 * parallel test runs, which the fixed addresses and static state in these tests rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using VALNEVIK.Huxley.API.Services.CompanyFile;
using VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    internal static class TestSupport
    {
        public const string HeaderNamespace = "http://schemas.valnevik.com/huxley/servicemessageheaders/2010/06/";

        /// <summary>
        /// Defaults to the version of the assembly holding IoC; passing new Version(0, 9) to
        /// LicenceXml instead gives a ProductVersion of "0.9".
        /// </summary>
        public static Version ServerVersion => typeof(IoC).Assembly.GetName().Version;

        public static string LibraryRoot => new LibraryUtilities().GetLibraryRoot(true);

        public static string LicenceXml(Version version = null)
        {
            return $"<ApplicationLicence><ProductVersion>{version ?? ServerVersion}</ProductVersion></ApplicationLicence>";
        }

        /// <summary>
        /// Creates a company file in the library root and returns its library-relative name.
        /// </summary>
        public static string CreateCompanyFile(out Guid dataFileGuid)
        {
            // The "N" format gives 32 hex digits with no dashes, so each test gets its own file
            // name.
            var name = Guid.NewGuid().ToString("N") + ".myox";
            new SAPICompanyFileService().CreateDatabase(new NewCompanyFileSettings { DatabaseFileName = Path.Combine(LibraryRoot, name) });
            dataFileGuid = ReadDataFileGuid(Path.Combine(LibraryRoot, name));
            return name;
        }

        public static Guid ReadDataFileGuid(string path)
        {
            // Reads the DataFileGuid attribute of the file's root element; if it is missing,
            // Guid.Parse is given null and throws.
            return Guid.Parse((string)XElement.Load(path).Attribute("DataFileGuid"));
        }

        public static Dictionary<string, string> NetworkHeaders(string companyFile, string sessionToken = null, Version version = null)
        {
            var headers = new Dictionary<string, string>
            {
                { "ApplicationLicenceXml", LicenceXml(version) },
                { "CompanyFile", companyFile },
                { "ClientTime", DateTime.Now.ToString("o") }
            };
            // The SessionToken header is sent only when a token is given.
            if (sessionToken != null)
            {
                headers.Add("SessionToken", sessionToken);
            }

            return headers;
        }

        public static TResult Call<TChannel, TResult>(string address, IDictionary<string, string> headers, Func<TChannel, TResult> call, IDictionary<string, string> httpHeaders = null)
        {
            // The factory is aborted rather than closed in the finally block, so teardown neither
            // waits nor throws when the call has faulted.
            var factory = new ChannelFactory<TChannel>(new BasicHttpBinding(), address);
            try
            {
                var channel = factory.CreateChannel();
                // The scope makes the channel's context current, so headers added to
                // OperationContext.Current go out with the call made inside it.
                using (new OperationContextScope((IContextChannel)channel))
                {
                    foreach (var header in headers)
                    {
                        OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(header.Key, HeaderNamespace, header.Value));
                    }

                    // The HTTP request property is always attached, and is empty when no HTTP
                    // headers are given.
                    var httpRequest = new HttpRequestMessageProperty();
                    foreach (var header in httpHeaders ?? new Dictionary<string, string>())
                    {
                        httpRequest.Headers[header.Key] = header.Value;
                    }

                    OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequest;

                    return call(channel);
                }
            }
            finally
            {
                factory.Abort();
            }
        }

        public static Message RequestMessage(IDictionary<string, string> headers)
        {
            // SOAP 1.1 is the message version BasicHttpBinding uses, matching what the hosts
            // receive over the wire.
            var message = Message.CreateMessage(MessageVersion.Soap11, "urn:test");
            foreach (var header in headers)
            {
                message.Headers.Add(MessageHeader.CreateHeader(header.Key, HeaderNamespace, header.Value));
            }

            return message;
        }
    }
}
