// A stand-in for the WebView2 runtime installer that CheckerWindow runs with "/silent /install".
// The runtime that the WebView2 stand-in uses is Debian's Chromium, so installing it means
// installing that package with apt-get.
using System.Diagnostics;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (!args.Contains("/install", StringComparer.OrdinalIgnoreCase)) return 0;
        // The package lists are refreshed first, since a new machine may have none; the install's
        // exit code is the one that tells whether the runtime is there.
        AptGet("update");
        return AptGet("install -y chromium");
    }

    private static int AptGet(string arguments)
    {
        var start = new ProcessStartInfo("apt-get", arguments) { UseShellExecute = false };
        start.EnvironmentVariables["DEBIAN_FRONTEND"] = "noninteractive";
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
