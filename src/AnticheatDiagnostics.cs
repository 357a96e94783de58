/*
 * Takes one snapshot of Windows services, kernel drivers, running process names and
 * installed-program display names, then matches it against fixed anti-cheat definitions to build
 * one result per product. Each result holds three checks: installed, running in user mode, and
 * kernel driver running. Capture gathers the data and records, per source, whether it was read
 * fully. Evaluate works only on the snapshot it is given. Each check is "found" with evidence,
 * "none" when nothing matched and the sources it relies on were complete, or "unknown" when one of
 * them was not, while the two game-integrated products get only indirect evidence.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using ScanClient;

internal static class AnticheatDiagnostics
{
    /// <summary>
    /// Services, Drivers and Processes are compared by name through Matches. Programs are
    /// case-insensitive substrings of uninstall display names. Note is copied unchanged into the
    /// result.
    /// </summary>
    private sealed record Definition(
        string Id,
        string Name,
        string[] Services,
        string[] Drivers,
        string[] Processes,
        string[] Programs,
        string Note);

    /// <summary>
    /// This order is the order of the first four results; Evaluate appends RICOCHET and Hyperion
    /// after them.
    /// </summary>
    private static readonly Definition[] Definitions =
    [
        new("vanguard", "Riot Vanguard",
            ["vgc"], ["vgk"], ["vgc"], ["Riot Vanguard"],
            "Служба vgc и драйвер vgk проверяются отдельно. Значок в трее не подтверждает работу драйвера."),

        new("eac", "Easy Anti-Cheat",
            ["EasyAntiCheat", "EasyAntiCheat_EOS"],
            ["EasyAntiCheat", "EasyAntiCheat_EOS"],
            ["EasyAntiCheat", "EasyAntiCheat_EOS"],
            ["Easy Anti-Cheat", "EasyAntiCheat"],
            "Проверяются обычная и EOS-версии. Отдельные игры могут использовать другие имена компонентов."),

        new("battleye", "BattlEye",
            ["BEService"], ["BEDaisy"], ["BEService", "BEService_x64"],
            ["BattlEye"],
            "Проверяются BEService и BEDaisy. Установленный компонент может быть остановлен вне игры."),

        new("faceit", "FACEIT Anti-Cheat",
            ["FACEITService", "FACEIT"], ["FACEIT", "FACEIT_AC"], ["FACEITService", "FACEITControl", "FACEITAC"],
            ["FACEIT Anti-Cheat", "FACEIT AC"],
            "Клиент FACEIT сам по себе не считается подтверждением запуска античита.")
    ];

    internal static AnticheatResult[] Read() => Evaluate(Capture());

    internal static AnticheatSnapshot Capture()
    {
        // On a handled WMI failure, each call still returns the rows read so far, with Complete
        // set to false.
        var (services, servicesComplete) = ReadEntries("Win32_Service");
        var (drivers, driversComplete) = ReadEntries("Win32_SystemDriver");

        var processNames = new List<string>();
        var processesComplete = true;
        try
        {
            // A process that has exited before its name is read raises InvalidOperationException
            // and is skipped without affecting completeness. A Win32Exception on one process marks
            // the list incomplete but keeps enumerating. The outer catch covers failure of the
            // enumeration itself.
            foreach (var process in Process.GetProcesses())
            {
                // Each Process object is disposed once its name has been copied, including on the
                // skip path.
                using (process)
                {
                    try { processNames.Add(process.ProcessName); }
                    catch (InvalidOperationException) { continue; }
                    catch (Win32Exception) { processesComplete = false; }
                }
            }
        }
        catch (Win32Exception) { processesComplete = false; }

        var (programs, programsComplete) = ReadPrograms();
        return new AnticheatSnapshot(
            services, servicesComplete,
            drivers, driversComplete,
            processNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            processesComplete,
            programs, programsComplete);
    }

    internal static AnticheatResult[] Evaluate(AnticheatSnapshot snapshot)
    {
        var results = Definitions.Select(definition => Evaluate(definition, snapshot)).ToList();
        // RICOCHET starts out with only indirect evidence, taken from Call of Duty program names
        // (prefix match) or the exact process names listed here.
        var ricochet = Integrated(
            "ricochet", "RICOCHET", ["Call of Duty", "Call of Duty®"],
            ["cod", "cod22-cod", "cod23-cod", "cod24-cod"],
            "Call of Duty", snapshot,
            "Ищется явная метка RICOCHET в сведениях Windows о драйвере. Наличие Call of Duty и её процесса — косвенные признаки. Имена драйверов могут меняться между версиями игры.",
            userMode: false);
        // A driver counts as RICOCHET-labelled if its service name, display name or file stem
        // contains "ricochet" in any case.
        var ricochetDrivers = snapshot.Drivers.Where(entry =>
            entry.Name.Contains("ricochet", StringComparison.OrdinalIgnoreCase) ||
            entry.DisplayName.Contains("ricochet", StringComparison.OrdinalIgnoreCase) ||
            DriverFileName(entry.Path).Contains("ricochet", StringComparison.OrdinalIgnoreCase)).ToArray();
        // When such a driver exists, it replaces the Installed and Driver checks. The Running
        // check keeps its indirect game-process result, and here the path is always appended to
        // the driver evidence.
        if (ricochetDrivers.Length > 0)
            ricochet = ricochet with
            {
                Installed = new("found", "Обнаружена запись драйвера RICOCHET", ricochetDrivers.Select(entry => entry.Name).ToArray()),
                Driver = Check(ricochetDrivers.Where(entry => entry.Running).Select(entry => entry.Name + " · " + entry.Path).ToArray(),
                    snapshot.DriversComplete, "Запущен по данным Windows", "Запущенный драйвер с меткой RICOCHET не обнаружен")
            };
        results.Add(ricochet);
        results.Add(Integrated(
            "hyperion", "Hyperion / Roblox", ["Roblox"],
            ["RobloxPlayerBeta", "RobloxPlayer"], "Roblox", snapshot,
            "Встроенный компонент клиента Roblox. Наличие Roblox не подтверждает версию или работу Hyperion. Roblox Studio не считается запущенным игровым клиентом.",
            userMode: true));
        return results.ToArray();
    }

    /// <summary>
    /// Matched processes count both as installed and as running evidence. Installed is "none" only
    /// if all four sources were complete, Running needs services and processes, and the kernel
    /// check needs drivers alone.
    /// </summary>
    private static AnticheatResult Evaluate(Definition definition, AnticheatSnapshot snapshot)
    {
        var services = snapshot.Services.Where(entry => Matches(entry.Name, definition.Services)).ToArray();
        // Matching on the file stem of PathName also catches a driver whose service name differs
        // from its .sys file name.
        var drivers = snapshot.Drivers.Where(entry =>
            Matches(entry.Name, definition.Drivers) || Matches(DriverFileName(entry.Path), definition.Drivers)).ToArray();
        var processes = snapshot.Processes.Where(name => Matches(name, definition.Processes)).ToArray();
        var programs = snapshot.Programs.Where(name =>
            definition.Programs.Any(token => name.Contains(token, StringComparison.OrdinalIgnoreCase))).ToArray();
        var installedEvidence = services.Select(entry => $"Служба: {entry.Name}")
            .Concat(drivers.Select(entry => $"Драйвер: {entry.Name}"))
            .Concat(programs.Select(name => $"Программа: {name}"))
            .Concat(processes.Select(name => $"Процесс: {name}.exe")).Distinct().ToArray();
        // Every matched process is running by definition, so all of them go into the running
        // evidence, whereas services must report State "Running".
        var runningEvidence = services.Where(entry => entry.Running).Select(entry => "Служба: " + entry.Name)
            .Concat(processes.Select(name => "Процесс: " + name + ".exe")).ToArray();
        // The path is appended only when it is non-blank, so an entry without a path shows just
        // its name.
        var kernelEvidence = drivers.Where(entry => entry.Running)
            .Select(entry => entry.Name + (string.IsNullOrWhiteSpace(entry.Path) ? "" : " · " + entry.Path)).ToArray();
        return new AnticheatResult(definition.Id, definition.Name,
            Check(installedEvidence, snapshot.ServicesComplete && snapshot.DriversComplete && snapshot.ProgramsComplete && snapshot.ProcessesComplete, "Обнаружен", "Не обнаружен в доступных источниках"),
            Check(runningEvidence, snapshot.ServicesComplete && snapshot.ProcessesComplete, "Запущены", "Не обнаружены запущенными"),
            Check(kernelEvidence, snapshot.DriversComplete, "Запущен по данным Windows", "Запущенный драйвер не обнаружен"),
            definition.Note);
    }

    /// <summary>
    /// Unlike Evaluate, program names must start with a token and process names must match exactly,
    /// ignoring case. Installed is "indirect" or "unknown", never "none". Running becomes "none"
    /// only when the process list was complete. Driver is always "unknown" with no evidence, and
    /// userMode only picks its message.
    /// </summary>
    private static AnticheatResult Integrated(string id, string name, string[] programTokens, string[] processes, string game, AnticheatSnapshot snapshot, string note, bool userMode)
    {
        var programs = snapshot.Programs.Where(program => programTokens.Any(token => program.StartsWith(token, StringComparison.OrdinalIgnoreCase))).ToArray();
        var running = snapshot.Processes.Where(process => processes.Contains(process, StringComparer.OrdinalIgnoreCase)).ToArray();
        var present = programs.Length > 0 || running.Length > 0;
        return new(id, name, new(present ? "indirect" : "unknown", present ? game + " обнаружен; античит отдельно не подтверждён" : "Не определено автоматически", programs.Concat(running.Select(process => process + ".exe")).ToArray()),
                new(running.Length > 0 ? "indirect" : snapshot.ProcessesComplete ? "none" : "unknown", running.Length > 0 ? "Запущен " + game + "; статус античита не подтверждён" : snapshot.ProcessesComplete ? "Процесс игры не обнаружен" : "Статус процессов недоступен", running.Select(process => process + ".exe").ToArray()),
                new("unknown", userMode ? "Отдельный драйвер Hyperion не проверяется" : "Не определено автоматически", []), note);
    }

    /// <summary>
    /// For example, empty evidence with complete false gives ("unknown", "Статус недоступен", []),
    /// while the same with complete true gives ("none", missing, []).
    /// </summary>
    private static AnticheatCheck Check(string[] evidence, bool complete, string found, string missing)
        => evidence.Length > 0 ? new("found", found, evidence) : complete ? new("none", missing, []) : new("unknown", "Статус недоступен", []);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a match is either case-insensitive equality or, only
    /// for tokens beginning with "EasyAntiCheat", a name starting with token + "_". For instance,
    /// the token "EasyAntiCheat" matches "EasyAntiCheat_EOS", but "BEService" does not match
    /// "BEService_x64".
    /// </summary>
    private static bool Matches(string name, string[] tokens) => tokens.Any(token =>
        name.Equals(token, StringComparison.OrdinalIgnoreCase) ||
        token.StartsWith("EasyAntiCheat", StringComparison.Ordinal) && name.StartsWith(token + "_", StringComparison.OrdinalIgnoreCase));

    private static string DriverFileName(string path)
    {
        // Outer whitespace is trimmed before quotes, and forward slashes are normalized so one
        // separator search works. For example, "\"C:/Windows/System32/drivers/vgk.sys\"" becomes
        // "vgk", and an empty path gives "".
        var text = path.Trim().Trim('"').Replace('/', '\\');
        var slash = text.LastIndexOf('\\');
        text = slash >= 0 ? text[(slash + 1)..] : text;
        return text.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? text[..^4] : text;
    }

    /// <summary>
    /// Queries the given root\cimv2 table for four properties, waiting up to 8 seconds per the
    /// enumeration options. Null properties become empty strings, and Running is true only for
    /// State "Running" in any case. Exceptions outside the four listed types propagate to the
    /// caller.
    /// </summary>
    private static (SystemEntry[] Entries, bool Complete) ReadEntries(string table)
    {
        var entries = new List<SystemEntry>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"root\cimv2"),
                new ObjectQuery("SELECT Name, DisplayName, PathName, State FROM " + table),
                new System.Management.EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(8) });
            using var objects = searcher.Get();
            foreach (ManagementObject item in objects)
                using (item)
                    entries.Add(new(
                        Convert.ToString(item["Name"]) ?? "",
                        Convert.ToString(item["DisplayName"]) ?? "",
                        Convert.ToString(item["PathName"]) ?? "",
                        string.Equals(Convert.ToString(item["State"]), "Running", StringComparison.OrdinalIgnoreCase)));
            return (entries.ToArray(), true);
        }
        catch (Exception exception) when (exception is ManagementException
            or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or System.Security.SecurityException)
        { return (entries.ToArray(), false); }
    }

    /// <summary>
    /// Reads DisplayName from the Uninstall key in four places: both hives, each in its 64- and
    /// 32-bit registry view. A missing Uninstall key is skipped without marking the list
    /// incomplete. An access or IO error marks it incomplete, but reading continues with the
    /// remaining subkeys and views. Subkeys whose DisplayName is absent or not a string are
    /// ignored.
    /// </summary>
    private static (string[] Names, bool Complete) ReadPrograms()
    {
        var names = new List<string>();
        var complete = true;
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null) continue;
                    foreach (var child in uninstall.GetSubKeyNames())
                        try
                        {
                            using var key = uninstall.OpenSubKey(child);
                            if (key?.GetValue("DisplayName") is string name) names.Add(name);
                        }
                        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                        { complete = false; }
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                { complete = false; }
            }
        // The same program can appear in more than one view or hive, so names are deduplicated
        // case-insensitively.
        return (names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), complete);
    }
}
