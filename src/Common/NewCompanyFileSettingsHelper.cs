/*
 * Round-trips NewCompanyFileSettings through XmlSerializer, reading from and writing to in-memory
 * strings.
 */
using System.IO;
using System.Xml.Serialization;

namespace VALNEVIK.Huxley.API.Services.Helpers.NewCompanyFileService
{
    /// <summary>
    /// New company file settings travel between processes as XML.
    /// </summary>
    public class NewCompanyFileSettingsHelper : INewCompanyFileSettingsHelper
    {
        /// <summary>
        /// A single instance is built once and shared by every call; Serialize and Deserialize on
        /// one XmlSerializer are thread-safe.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(NewCompanyFileSettings));

        public NewCompanyFileSettings DeserializeFromString(string settings)
        {
            using (var reader = new StringReader(settings))
            {
                // Malformed XML throws InvalidOperationException, and a null string makes
                // StringReader throw ArgumentNullException.
                return (NewCompanyFileSettings)Serializer.Deserialize(reader);
            }
        }

        public string SerializeToString(NewCompanyFileSettings settings)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, settings);
                return writer.ToString();
            }
        }
    }
}
