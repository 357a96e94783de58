/*
 * Records carry anticheat detection results, where each result holds installed, runtime and driver
 * checks with their evidence, plus a snapshot of services, drivers, processes and programs.
 */
using System.IO;
using Microsoft.Win32;

namespace ScanClient;

internal sealed record AnticheatCheck(string State, string Text, string[] Evidence);
internal sealed record AnticheatResult(string Id, string Name, AnticheatCheck Installed, AnticheatCheck Runtime, AnticheatCheck Driver, string Note);
internal sealed record SystemEntry(string Name, string DisplayName, string Path, bool Running);
/// <summary>
/// Each Complete flag belongs to the list just before it.
/// </summary>
internal sealed record AnticheatSnapshot(SystemEntry[] Services, bool ServicesComplete, SystemEntry[] Drivers, bool DriversComplete, string[] Processes, bool ProcessesComplete, string[] Programs, bool ProgramsComplete);
