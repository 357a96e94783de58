/*
 * Each test runs the built Checker.exe in preview mode, with a fresh output folder and the test
 * WMI repository. The first test expects both screenshots; the second expects a written error and
 * no image.
 */
using Xunit;

public class PreviewTests
{
    /// <summary>
    /// Only the first four bytes of the PNG signature are compared.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G'];

    [Fact]
    public void SavesTheOverviewAndAnticheatScreenshots()
    {
        var folder = CheckerProcess.NewFolder();

        Assert.Equal(0, CheckerProcess.Run(new() { ["WMI_REPOSITORY"] = Path.Combine(CheckerProcess.Folder, "wmi.json") }, "--preview", Path.Combine(folder, "p.png")));

        Assert.Equal(PngSignature, File.ReadAllBytes(Path.Combine(folder, "p.png")).Take(4));
        // The second screenshot's name is built from the given path: p.png gives p.anticheats.png.
        Assert.Equal(PngSignature, File.ReadAllBytes(Path.Combine(folder, "p.anticheats.png")).Take(4));
        Assert.False(File.Exists(Path.Combine(folder, "p.error.txt")));
    }

    [Fact]
    public void RefusesToInstallTheRuntimeInPreviewMode()
    {
        var folder = CheckerProcess.NewFolder();
        // An empty new folder as the fixed-runtime folder means no chromium is found there, so the
        // browser counts as missing.
        var environment = new Dictionary<string, string>
        {
            ["WMI_REPOSITORY"] = Path.Combine(CheckerProcess.Folder, "wmi.json"),
            ["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = CheckerProcess.NewFolder()
        };

        // Preview mode exits with 1 and writes its error to p.error.txt beside the requested
        // image.
        Assert.Equal(1, CheckerProcess.Run(environment, "--preview", Path.Combine(folder, "p.png")));

        Assert.Contains("WebView2 Runtime unavailable in preview mode.", File.ReadAllText(Path.Combine(folder, "p.error.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "p.png")));
    }
}
