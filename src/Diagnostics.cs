/*
 * Collects OS, hardware, security and runtime facts as a flat array of display strings, mostly
 * through WMI queries and partly through registry, drive and file checks. ReadSystem builds nine
 * strings. It then appends eight from ReadProtection, which needs the build number from the first
 * OS query, and four from ReadComponents, so entry positions are fixed by these array literals.
 * Query runs each WQL select and maps rows through a lambda. Field, State, RegistryState, Capacity
 * and Join turn raw values into text, with fixed fallbacks when data is absent.
 */
using Microsoft.Win32;

internal static class Diagnostics
{
    /// <summary>
    /// Fallback text returned when a value is missing, has an unexpected type, or its read fails
    /// inside OptionalStatus.
    /// </summary>
    private const string Unknown = "Статус недоступен";

    internal static string[] ReadSystem()
    {
        // First() needs at least one row, and exceptions from these queries are not caught here.
        // FreePhysicalMemory is in kilobytes, so dividing by 1,048,576 gives gigabytes: 8,388,608
        // KB becomes "8,0 ГБ".
        var operatingSystem = Query("Win32_OperatingSystem", "Caption, OSArchitecture, BuildNumber, FreePhysicalMemory",
            row => new[] { Field(row, "Caption"), Field(row, "OSArchitecture"), Field(row, "BuildNumber"), Capacity(row["FreePhysicalMemory"], 1_048_576) }).First();
        var cpu = Query("Win32_Processor", "Name", row => Field(row, "Name"));
        var gpu = Query("Win32_VideoController", "Name", row => Field(row, "Name"));
        var ram = Query("Win32_ComputerSystem", "TotalPhysicalMemory", row => Capacity(row["TotalPhysicalMemory"], 1_073_741_824));
        // Only fixed, ready drives are listed; "C:\" is trimmed to "C:" before the free and total
        // sizes.
        var disk = DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .Select(drive => $"{drive.Name.TrimEnd('\\')}  {Capacity(drive.AvailableFreeSpace, 1_073_741_824)} из {Capacity(drive.TotalSize, 1_073_741_824)}");
        var motherboard = Query("Win32_BaseBoard", "Manufacturer, Product", row => $"{Field(row, "Manufacturer")} {Field(row, "Product")}");
        var bios = Query("Win32_BIOS", "Manufacturer, SMBIOSBIOSVersion", row => $"{Field(row, "Manufacturer")} {Field(row, "SMBIOSBIOSVersion")}");
        var virtualization = Query("Win32_Processor", "VirtualizationFirmwareEnabled", row => State(row["VirtualizationFirmwareEnabled"]));
        // Index 2 of the OS row is the build number, which ReadProtection needs; the result holds
        // 9 + 8 + 4 = 21 entries.
        return new[]
        {
            $"{operatingSystem[0]} · {operatingSystem[1]} · {operatingSystem[2]}",
            Join(cpu), Join(gpu), Join(ram), operatingSystem[3], Join(disk),
            Join(motherboard), Join(bios), Join(virtualization)
        }.Concat(ReadProtection(operatingSystem[2])).Concat(ReadComponents()).ToArray();
    }

    private static string[] ReadProtection(string build)
    {
        // Each reading goes through OptionalStatus, so a missing namespace, denied access, or no
        // rows (FirstOrDefault gives null) all become Unknown.
        var memoryIntegrity = OptionalStatus(() => Query(
            "Win32_DeviceGuard", "SecurityServicesRunning",
            row => row["SecurityServicesRunning"] is uint[] services
                ? services.Contains(2u) ? "Работает" : "Не работает" : Unknown,
            @"root\Microsoft\Windows\DeviceGuard").FirstOrDefault());
        var virtualizationBasedSecurity = OptionalStatus(() => Query(
            "Win32_DeviceGuard", "VirtualizationBasedSecurityStatus",
            row => RegistryState(row["VirtualizationBasedSecurityStatus"], "Выключено", "Включено, не запущено", "Работает"),
            @"root\Microsoft\Windows\DeviceGuard").FirstOrDefault());
        var realtimeProtection = OptionalStatus(() => Query(
            "MSFT_MpComputerStatus", "RealTimeProtectionEnabled",
            row => State(row["RealTimeProtectionEnabled"]),
            @"root\Microsoft\Windows\Defender").FirstOrDefault());
        var tamperProtection = OptionalStatus(() => Query(
            "MSFT_MpComputerStatus", "IsTamperProtected",
            row => State(row["IsTamperProtected"]),
            @"root\Microsoft\Windows\Defender").FirstOrDefault());
        var hyperV = OptionalStatus(() => Query(
            "Win32_OptionalFeature WHERE Name = 'Microsoft-Hyper-V-All'", "InstallState",
            row => RegistryState(row["InstallState"], Unknown, "Компонент включён", "Компонент выключен", "Компонент отсутствует")).FirstOrDefault());
        // A numeric build below 22621 skips the registry read; a non-numeric build fails TryParse,
        // so the registry is read anyway.
        var smartAppControl = int.TryParse(build, out var buildNumber) && buildNumber < 22_621
            ? "Недоступно в этой сборке"
            : OptionalStatus(() => RegistryState(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Policy", "VerifiedAndReputablePolicyState", null), "Выключено", "Включено", "Режим оценки"));
        var secureBoot = OptionalStatus(() => RegistryState(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null), "Выключено", "Включено"));
        var tpm = OptionalStatus(() => Query(
            "Win32_Tpm", "SpecVersion, IsEnabled_InitialValue",
            row => Field(row, "SpecVersion").Split(',')[0].Trim() + " · " + State(row["IsEnabled_InitialValue"]),
            @"root\CIMV2\Security\MicrosoftTpm").FirstOrDefault());

        return new[]
        {
            memoryIntegrity,
            virtualizationBasedSecurity,
            realtimeProtection,
            tamperProtection,
            hyperV,
            smartAppControl,
            secureBoot,
            tpm
        };
    }

    private static string[] ReadComponents()
    {
        var runtimes = new List<string>();
        // Both registry views are scanned because 32-bit installers register only in the 32-bit
        // view; entries seen in both are collapsed later by Join's Distinct.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null) continue;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var item = uninstall.OpenSubKey(name);
                // item can be null if the subkey disappears between listing and opening; such
                // entries, like non-string names, are skipped.
                if (item?.GetValue("DisplayName") is not string display ||
                    !display.StartsWith("Microsoft Visual C++", StringComparison.OrdinalIgnoreCase) ||
                    display.IndexOf("Redistributable", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Prefix and suffix are cut, so "Microsoft Visual C++ 2015 Redistributable (x64)"
                // becomes "2015 (x64)".
                runtimes.Add(display.Replace("Microsoft Visual C++ ", "").Replace(" Redistributable", ""));
            }
        }
        var d3dPath = Path.Combine(Environment.SystemDirectory, "d3d12.dll");
        var direct3d = File.Exists(d3dPath) ? "Системный Direct3D 12 присутствует" : "Системный Direct3D 12 не найден";
        // The value is null when the key or value is absent, which the result maps to Unknown.
        var dotnet = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", null) as string;
        var gpuDrivers = Query("Win32_VideoController", "Name, DriverVersion", row => Field(row, "Name") + " · " + Field(row, "DriverVersion"));
        return new[]
        {
            runtimes.Count == 0 ? "Пакеты не найдены в списке программ" : Join(runtimes.OrderBy(name => name)),
            $"{direct3d}{Environment.NewLine}Возможности GPU см. в dxdiag",
            dotnet ?? Unknown,
            Join(gpuDrivers)
        };
    }

    private static string OptionalStatus(Func<string?> read)
    {
        // Only these four exception types are absorbed; any other exception propagates to the
        // caller.
        try { return read() ?? Unknown; }
        catch (System.Management.ManagementException) { return Unknown; }
        catch (UnauthorizedAccessException) { return Unknown; }
        catch (System.Security.SecurityException) { return Unknown; }
        catch (System.Runtime.InteropServices.COMException) { return Unknown; }
    }

    private static string State(object? value) => value is bool enabled ? (enabled ? "Включено" : "Выключено") : Unknown;

    private static string RegistryState(object? value, params string[] states) =>
        int.TryParse(Convert.ToString(value), out var index) && index >= 0 && index < states.Length ? states[index] : Unknown;

    /// <summary>
    /// table is spliced into the WQL text, so it may carry a WHERE clause; scope defaults to
    /// root\cimv2.
    /// </summary>
    private static List<T> Query<T>(string table, string columns, Func<System.Management.ManagementObject, T> read, string? scope = null)
    {
        var result = new List<T>();
        using var searcher = new System.Management.ManagementObjectSearcher(scope ?? @"root\cimv2", $"SELECT {columns} FROM {table}");
        using var found = searcher.Get();
        foreach (System.Management.ManagementObject row in found)
        {
            // Each row is disposed right after read, so read must extract plain values and must
            // not keep the row.
            using (row) result.Add(read(row));
        }
        return result;
    }

    private static string Field(System.Management.ManagementObject row, string key) => (Convert.ToString(row[key]) ?? "").Trim();
    /// <summary>
    /// Blank entries and duplicates are dropped, keeping first-seen order; if nothing remains the
    /// result is "Нет данных".
    /// </summary>
    private static string Join(IEnumerable<string> entries) => string.Join(Environment.NewLine, entries.Where(entry => !string.IsNullOrWhiteSpace(entry)).Distinct()) is { Length: > 0 } text ? text : "Нет данных";
    private static string Capacity(object? value, double divisor) =>
        value is null ? "Нет данных" : (Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) / divisor)
            .ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ГБ";
}
