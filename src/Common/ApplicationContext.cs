namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Context
{
    /// <summary>
    /// Set by the host: true when the server runs as the Windows service (network mode), false
    /// when IIS hosts it (cloud mode).
    /// </summary>
    public static class ApplicationContext
    {
        public static bool IsWindowsService { get; set; }
    }
}
