/*
 * Either writes the anti-cheat results as indented camelCase JSON to a given path without any UI,
 * or opens the checker window, optionally with a preview path.
 */
using System.Text.Json;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // This path needs exactly two arguments. IO or access errors set exit code 1, other
        // exceptions propagate, and the UI is never initialized.
        if (args is [ "--anticheat-report", var reportPath ])
        {
            try
            {
                File.WriteAllText(reportPath, JsonSerializer.Serialize(
                    AnticheatDiagnostics.Read(),
                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true }));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Environment.ExitCode = 1;
            }
            return;
        }
        ApplicationConfiguration.Initialize();
        string? previewPath = args is [ "--preview", var path ] ? path : null;
        Application.Run(new CheckerWindow(previewPath));
    }
}
