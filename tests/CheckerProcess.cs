using System.Diagnostics;

/// <summary>
/// Starts the built Checker.exe the way a user starts it here, under mono, with the environment
/// that a test gives it.
/// </summary>
internal static class CheckerProcess
{
    // The test output folder, not the shadow copy that the test assembly is loaded from.
    internal static string Folder => AppDomain.CurrentDomain.BaseDirectory;

    internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "checker-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    internal static int Run(Dictionary<string, string> environment, params string[] arguments)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Folder, "Checker.exe") }.Concat(arguments).Select(argument => $"\"{argument}\"")))
        {
            UseShellExecute = false
        };
        foreach (var variable in environment) start.EnvironmentVariables[variable.Key] = variable.Value;
        using var process = Process.Start(start)!;
        if (!process.WaitForExit(120_000))
        {
            process.Kill();
            throw new TimeoutException("Checker.exe did not exit.");
        }
        return process.ExitCode;
    }
}
