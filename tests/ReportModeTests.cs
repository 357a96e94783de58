/*
 * Each test runs Checker.exe with --anticheat-report and checks the JSON file it writes, or that
 * it writes none. The first test uses its own small WMI repository, so the expected Vanguard
 * result can be traced to it.
 */
using System.Text.Json;
using Xunit;

public class ReportModeTests
{
    [Fact]
    public void WritesTheAnticheatResultsAsJson()
    {
        var folder = CheckerProcess.NewFolder();
        var repository = Path.Combine(folder, "wmi.json");
        // One stopped Vanguard service and one running vgk driver, both in root\cimv2, are all the
        // repository holds for these classes.
        File.WriteAllText(repository, """
            { "root\\cimv2": {
                "Win32_Service": [ { "Name": "vgc", "DisplayName": "Vanguard", "PathName": "C:\\Program Files\\Riot Vanguard\\vgc.exe", "State": "Stopped" } ],
                "Win32_SystemDriver": [ { "Name": "vgk", "DisplayName": "vgk", "PathName": "C:\\Program Files\\Riot Vanguard\\vgk.sys", "State": "Running" } ] } }
            """);
        var report = Path.Combine(folder, "report.json");

        Assert.Equal(0, CheckerProcess.Run(new() { ["WMI_REPOSITORY"] = repository }, "--anticheat-report", report));

        using var json = JsonDocument.Parse(File.ReadAllText(report));
        // The report holds six results, with Vanguard first.
        Assert.Equal(6, json.RootElement.GetArrayLength());
        var vanguard = json.RootElement[0];
        Assert.Equal("vanguard", vanguard.GetProperty("id").GetString());
        Assert.Equal("found", vanguard.GetProperty("installed").GetProperty("state").GetString());
        Assert.Equal("found", vanguard.GetProperty("driver").GetProperty("state").GetString());
        Assert.Equal(@"vgk · C:\Program Files\Riot Vanguard\vgk.sys", vanguard.GetProperty("driver").GetProperty("evidence")[0].GetString());
        // The running driver appears only in the driver result; the runtime state is "none".
        Assert.Equal("none", vanguard.GetProperty("runtime").GetProperty("state").GetString());
    }

    [Fact]
    public void AReportPathThatCannotBeWrittenExitsWithOne()
    {
        // The "missing" folder is never created, so the report cannot be written; the run must
        // exit with 1 and leave no file.
        var report = Path.Combine(CheckerProcess.NewFolder(), "missing", "report.json");

        Assert.Equal(1, CheckerProcess.Run(new() { ["WMI_REPOSITORY"] = Path.Combine(CheckerProcess.Folder, "wmi.json") }, "--anticheat-report", report));
        Assert.False(File.Exists(report));
    }
}
