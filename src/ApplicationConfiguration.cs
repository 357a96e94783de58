internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

internal enum HighDpiMode { SystemAware }

/// <summary>
/// .NET Framework has no Application.SetHighDpiMode. On Windows the process is made system DPI
/// aware, which is what that mode means; elsewhere there is nothing to set.
/// </summary>
internal static class HighDpiShim
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        internal static bool SetHighDpiMode(HighDpiMode highDpiMode) => OperatingSystem.IsWindows() && SetProcessDPIAware();
    }
}
