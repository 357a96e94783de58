/*
 * Checks that Diagnostics.ReadSystem builds its report from two sources: a JSON file of WMI class
 * instances, named by the WMI_REPOSITORY environment variable, and values written under HKLM. The
 * test writes the JSON, notes which registry keys are absent, sets the variable and the registry
 * values, then checks selected entries of the returned array. The finally block clears the
 * variable and removes only the keys the test created.
 */
using Microsoft.Win32;
using Xunit;

public class SystemScanTests
{
    // Keys this test writes under HKLM; only those that did not exist before it are removed after.
    private static readonly string[] Keys =
    [
        @"SYSTEM\CurrentControlSet\Control\SecureBoot",
        @"SOFTWARE\Microsoft\NET Framework Setup",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CheckerTests-vc",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CheckerTests-runtime"
    ];

    [Fact]
    public void ReadsTheReportFromWmiAndTheRegistry()
    {
        var repository = Path.Combine(CheckerProcess.NewFolder(), "wmi.json");
        // The JSON nests WMI namespace, then class name, then an array of instances holding
        // property values.
        File.WriteAllText(repository, """
            { "root\\cimv2": {
                "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 10 Pro", "OSArchitecture": "64-bit", "BuildNumber": "19045", "FreePhysicalMemory": 1572864 } ],
                "Win32_Processor": [ { "Name": "Intel(R) Core(TM) i5-10400F", "VirtualizationFirmwareEnabled": false } ],
                "Win32_VideoController": [ { "Name": "AMD Radeon RX 6600", "DriverVersion": "31.0.21921.1000" } ],
                "Win32_ComputerSystem": [ { "TotalPhysicalMemory": 17179869184 } ],
                "Win32_BaseBoard": [ { "Manufacturer": "MSI", "Product": "B460M PRO" } ],
                "Win32_BIOS": [ { "Manufacturer": "American Megatrends Inc.", "SMBIOSBIOSVersion": "1.40" } ],
                "Win32_OptionalFeature": [ { "Name": "Containers", "InstallState": 2 }, { "Name": "Microsoft-Hyper-V-All", "InstallState": 1 } ] },
              "root\\Microsoft\\Windows\\Defender": { "MSFT_MpComputerStatus": [ { "RealTimeProtectionEnabled": true, "IsTamperProtected": false } ] },
              "root\\CIMV2\\Security\\MicrosoftTpm": { "Win32_Tpm": [ { "SpecVersion": "2.0, 0, 1.38", "IsEnabled_InitialValue": true } ] } }
            """);
        // This must run before any SetValue call, or every key would already exist and none would
        // be deleted afterwards.
        var written = Keys.Where(key => Registry.LocalMachine.OpenSubKey(key) is null).ToArray();
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
        try
        {
            // Registry.SetValue creates any missing keys along the path, so these calls build the
            // keys listed in Keys.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", 1);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", "4.8.09032");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CheckerTests-vc", "DisplayName", "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.40.33810");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CheckerTests-runtime", "DisplayName", "Microsoft Visual C++ 2013 x64 Minimum Runtime - 12.0.40664");

            var values = Diagnostics.ReadSystem();

            Assert.Equal(21, values.Length);
            Assert.Equal("Microsoft Windows 10 Pro · 64-bit · 19045", values[0]);
            // 17179869184 bytes is 16 × 1024³, giving 16,0. FreePhysicalMemory 1572864 divided by
            // 1024² gives 1,5, so the two properties are scaled differently.
            Assert.Equal("16,0 ГБ", values[3]);
            Assert.Equal("1,5 ГБ", values[4]);
            Assert.Equal("Выключено", values[8]);
            Assert.Equal("Статус недоступен", values[9]);
            Assert.Equal("Статус недоступен", values[10]);
            Assert.Equal("Включено", values[11]);
            Assert.Equal("Компонент включён", values[13]);
            Assert.Equal("Недоступно в этой сборке", values[14]);
            Assert.Equal("Включено", values[15]);
            // Only the text before the first comma of SpecVersion "2.0, 0, 1.38" is expected,
            // joined to the enabled state.
            Assert.Equal("2.0 · Включено", values[16]);
            // The expected value is the DisplayName with its leading product words and
            // "Redistributable" removed.
            Assert.Equal("2015-2022 (x64) - 14.40.33810", values[17]);
            Assert.Equal("4.8.09032", values[19]);
            Assert.Equal("AMD Radeon RX 6600 · 31.0.21921.1000", values[20]);
        }
        finally
        {
            // Setting the variable to null removes it from the process, so later tests in the same
            // process do not see it.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            // With false, DeleteSubKeyTree does not throw if a key is already gone. Keys that
            // existed before the test keep the values written into them.
            foreach (var key in written) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }
    }
}
