/*
 * Reads an application setting by key; the caller supplies a default.
 */
namespace VALNEVIK.Huxley.Utilities.Context
{
    public interface IConfigurationHelper
    {
        string GetAppSetting(string key, string defaultValue);
    }
}
