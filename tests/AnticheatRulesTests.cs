/*
 * Each test builds a scan snapshot by hand, runs AnticheatDiagnostics.Evaluate on it and checks
 * one anticheat's installed, runtime or driver result by id. The results are states such as
 * "found", "indirect", "none" and "unknown", plus their evidence strings. Together the tests pin
 * down name matching, incomplete sources and which evidence raises a result.
 */
using ScanClient;
using Xunit;

public class AnticheatRulesTests
{
    /// <summary>
    /// Every source is marked complete except services, which a test can mark incomplete; omitted
    /// sources are empty arrays.
    /// </summary>
    private static AnticheatSnapshot Snapshot(SystemEntry[]? services = null, SystemEntry[]? drivers = null, string[]? processes = null, string[]? programs = null, bool servicesComplete = true) =>
        new(services ?? [], servicesComplete, drivers ?? [], true, processes ?? [], true, programs ?? [], true);

    /// <summary>
    /// Single throws if Evaluate returns no result with this id, or more than one.
    /// </summary>
    private static AnticheatResult Result(AnticheatSnapshot snapshot, string id) => AnticheatDiagnostics.Evaluate(snapshot).Single(result => result.Id == id);

    [Fact]
    public void OnlyEasyAntiCheatTokensMatchAnUnderscoreSuffix()
    {
        // The service's underscore suffix still matches EasyAntiCheat, but the BEService_x86
        // process leaves BattlEye at "none".
        var snapshot = Snapshot(services: [new("EasyAntiCheat_Custom", "", "", true)], processes: ["BEService_x86"]);

        Assert.Equal(["Служба: EasyAntiCheat_Custom"], Result(snapshot, "eac").Runtime.Evidence);
        Assert.Equal("none", Result(snapshot, "battleye").Runtime.State);
    }

    [Fact]
    public void AnIncompleteSourceGivesUnknownButEvidenceStillCounts()
    {
        // With services incomplete, EasyAntiCheat's installed and runtime states are "unknown",
        // while its driver state stays "none" because drivers are complete; the vgk driver still
        // marks Vanguard as found.
        var snapshot = Snapshot(drivers: [new("vgk", "", @"C:\Program Files\Riot Vanguard\vgk.sys", true)], servicesComplete: false);

        Assert.Equal("unknown", Result(snapshot, "eac").Installed.State);
        Assert.Equal("unknown", Result(snapshot, "eac").Runtime.State);
        Assert.Equal("none", Result(snapshot, "eac").Driver.State);
        Assert.Equal("found", Result(snapshot, "vanguard").Installed.State);
    }

    [Fact]
    public void ADriverLabelledRicochetUpgradesTheIndirectResult()
    {
        // The game alone gives only "indirect", and with no driver seen the driver state is
        // "unknown".
        var game = Snapshot(programs: ["Call of Duty®"]);
        var labelled = Snapshot(drivers: [new("randgrid", "Ricochet Anti-Cheat", @"C:\Windows\System32\drivers\randgrid.sys", true)]);

        Assert.Equal("indirect", Result(game, "ricochet").Installed.State);
        Assert.Equal("unknown", Result(game, "ricochet").Driver.State);
        Assert.Equal("found", Result(labelled, "ricochet").Installed.State);
        // Driver evidence is the driver's name and path joined by " · ".
        Assert.Equal([@"randgrid · C:\Windows\System32\drivers\randgrid.sys"], Result(labelled, "ricochet").Driver.Evidence);
    }

    [Fact]
    public void RobloxMatchesProgramsByPrefixAndOnlyThePlayerProcessAsRunning()
    {
        // Studio's program counts as "indirect" through the prefix match, but its process does not
        // count as running.
        var studio = Snapshot(processes: ["RobloxStudioBeta"], programs: ["Roblox Studio for user"]);
        var player = Snapshot(processes: ["robloxplayerbeta"]);

        Assert.Equal("indirect", Result(studio, "hyperion").Installed.State);
        Assert.Equal("none", Result(studio, "hyperion").Runtime.State);
        Assert.Equal("indirect", Result(player, "hyperion").Runtime.State);
        // The evidence adds ".exe" to the process name.
        Assert.Equal(["robloxplayerbeta.exe"], Result(player, "hyperion").Runtime.Evidence);
    }
}
