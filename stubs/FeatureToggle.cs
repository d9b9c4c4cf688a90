// Stand-in for the feature toggle client (Split.io's SDK behind VALNEVIK.Huxley.Utilities.ARLive),
// which can't be reached from here: it records whether a key was given.
namespace VALNEVIK.Huxley.Utilities.ARLive
{
    public static class FeatureToggleClient
    {
        public static class SplitSdk
        {
            public static bool IsEnabled { get; private set; }

            public static void Initialize(string apiKey)
            {
                IsEnabled = !string.IsNullOrWhiteSpace(apiKey);
            }
        }
    }
}
