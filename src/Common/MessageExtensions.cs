/*
 * Reads an HTTP request header from a WCF message through its HttpRequestMessageProperty. A null
 * message, a missing property or a missing header gives false, or null from GetHttpHeader.
 */
using System.ServiceModel.Channels;

namespace VALNEVIK.Huxley.Utilities
{
    public static class MessageExtensions
    {
        public static string GetHttpHeader(this Message message, string headerName)
        {
            string value;
            return message.TryGetHttpHeader(headerName, out value) ? value : null;
        }

        public static bool TryGetHttpHeader(this Message message, string headerName, out string value)
        {
            value = null;
            object property;
            if (message == null || !message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
            {
                return false;
            }

            // An absent header reads as null from the header collection, which makes the result
            // false.
            value = ((HttpRequestMessageProperty)property).Headers[headerName];
            return value != null;
        }
    }
}
