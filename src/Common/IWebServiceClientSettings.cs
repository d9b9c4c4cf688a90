/*
 * Marker interface for web service client settings; it declares no members.
 */
namespace VALNEVIK.Huxley.Utilities.ARLive.WebServices
{
    public interface IWebServiceClientSettings
    {
    }
}
