/*
 * Keeps no state of its own; instances are built from an API URL.
 */
namespace VALNEVIK.Huxley.Context
{
    public class AlexandriaConfigurationSettings
    {
        public AlexandriaConfigurationSettings(string apiUrl)
        {
        }
    }
}
