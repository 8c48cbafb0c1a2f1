/*
 * Builds the rows of the pre-install check screen: RunAll runs six checks in a fixed order and
 * returns one CheckResult per check, each with a label, a value, a hint and an Ok/Warn/Error
 * status. Each check wraps its own registry, WMI or file access in try/catch and falls back to a
 * default reading, such as "Unknown", 0 GB or not writable. The virtualization check combines the
 * processor's firmware flag, whether a hypervisor is running, and MuMu's driver and service.
 * Hypervisor sorts a running hypervisor into a kind; CheckHypervisor and HypervisorText both use
 * it, and each call queries WMI again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Checks that need no GUI: Windows, administrator, virtualization, the hypervisor, free disk space and
/// the folder itself.
/// </summary>
public static class SystemCheck
{
    /// <summary>
    /// The list order is the row order on screen; root is used only by the disk and folder checks.
    /// </summary>
    public static List<CheckResult> RunAll(string root)
    {
        return new List<CheckResult>
        {
            CheckWindows(), CheckAdministrator(), CheckVirtualization(), CheckHypervisor(), CheckDisk(root), CheckFolder(root)
        };
    }

    private static CheckResult CheckWindows()
    {
        bool is64 = Environment.Is64BitOperatingSystem;
        // Is64BitOperatingSystem describes Windows itself, so a 64-bit Windows passes even if this
        // process runs as 32-bit.
        return new CheckResult("Windows", WindowsText(), is64 ? "64-bit system" : "A 64-bit system is required", is64 ? CheckStatus.Ok : CheckStatus.Error);
    }

    public static string WindowsText()
    {
        // Read the display name and build from the registry; Environment.OSVersion gives only the build as a fallback.
        string name = "Windows";
        string release = string.Empty;
        // This build is only the fallback: a registry CurrentBuild that parses as an integer
        // replaces it, while a missing or non-numeric value keeps it.
        int build = Environment.OSVersion.Version.Build;
        try
        {
            const string subKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyPath))
            {
                if (key != null)
                {
                    object product = key.GetValue("ProductName");
                    object display = key.GetValue("DisplayVersion");
                    object currentBuild = key.GetValue("CurrentBuild");
                    if (product != null)
                    {
                        name = product.ToString();
                    }
                    if (display != null)
                    {
                        release = display.ToString();
                    }
                    if (currentBuild != null && int.TryParse(currentBuild.ToString(), out int b))
                    {
                        build = b;
                    }
                }
            }
        }
        catch { }
        // The ProductName registry value still calls Windows 11 "Windows 10".
        if (build >= 22000)
        {
            // Example: ProductName "Windows 10 Pro" with CurrentBuild 22631 becomes "Windows 11
            // Pro", giving "Windows 11 Pro 23H2 (build 22631)" when DisplayVersion is 23H2.
            name = name.Replace("Windows 10", "Windows 11");
        }
        string text = name;
        if (!string.IsNullOrEmpty(release))
        {
            text += " " + release;
        }
        return text + " (build " + build.ToString(CultureInfo.InvariantCulture) + ")";
    }

    private static CheckResult CheckAdministrator()
    {
        // If the identity cannot be read, the process is treated as not elevated.
        bool admin = false;
        try
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch { }
        if (admin)
        {
            return new CheckResult("Administrator", "Yes", "Elevated process", CheckStatus.Ok);
        }
        // Not being admin is only a Warn; the hint depends on whether MuMu is detected under the
        // base folder, and a detection failure counts as not installed.
        bool muMuThere = false;
        try
        {
            muMuThere = Emulator.Detect(GameFiles.BaseDir).Installed;
        }
        catch { }
        return new CheckResult("Administrator", "No", muMuThere ? "MuMu is installed; administrator only for its settings" : "Run as administrator to install MuMu", CheckStatus.Warn);
    }

    private static CheckResult CheckVirtualization()
    {
        // The firmware's own report, from Win32_Processor.
        bool? firmwareVirtualization = null;
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT VirtualizationFirmwareEnabled, SecondLevelAddressTranslationExtensions FROM Win32_Processor"))
            using (var processors = searcher.Get())
            {
                // Only the first processor returned is read, because the loop breaks after one
                // pass.
                foreach (ManagementObject processor in processors)
                {
                    object enabled = processor["VirtualizationFirmwareEnabled"];
                    object slat = processor["SecondLevelAddressTranslationExtensions"];
                    if (enabled != null)
                    {
                        firmwareVirtualization = Convert.ToBoolean(enabled);
                    }
                    // SLAT support is only what the processor can do, so it stands in for the firmware
                    // flag only when that flag is not reported; a flag that reads false stays false.
                    if (enabled == null && slat != null && Convert.ToBoolean(slat))
                    {
                        firmwareVirtualization = true;
                    }
                    break;
                }
            }
        }
        catch
        {
            // Any WMI failure leaves the firmware state unknown (null), which ends as a Warn
            // unless a later check sets it to true.
            firmwareVirtualization = null;
        }
        // A running hypervisor proves virtualization was enabled whatever the firmware value says.
        bool? hypervisorPresent = HypervisorPresent();
        // The order of the fallbacks matters: each later source can only raise the result to true
        // and never sets it to false.
        if (firmwareVirtualization != true && hypervisorPresent == true)
        {
            firmwareVirtualization = true;
        }
        // Otherwise cross-check MuMu's own kernel driver, then its service, before believing the firmware.
        if (firmwareVirtualization != true)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_SystemDriver WHERE Name='MuMuNxSup'"))
                using (var drivers = searcher.Get())
                {
                    // A matching row is enough; the query filters by name only and does not check
                    // whether the driver is running.
                    if (drivers.Count > 0)
                    {
                        firmwareVirtualization = true;
                    }
                }
            }
            catch { }
            if (firmwareVirtualization != true)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE Name='aehd'"))
                    using (var services = searcher.Get())
                    {
                        if (services.Count > 0)
                        {
                            firmwareVirtualization = true;
                        }
                    }
                }
                catch { }
            }
        }
        // There are three outcomes: true gives Ok, false gives Error, and null gives Warn. False
        // is reached only when the processor reported the flag as false and no hypervisor, driver
        // or service raised it.
        if (firmwareVirtualization == true)
        {
            string how = hypervisorPresent == true ? "VT-x / AMD-V is in use by the hypervisor" : "VT-x / AMD-V is available";
            return new CheckResult("Virtualization", "Enabled", how, CheckStatus.Ok);
        }
        if (firmwareVirtualization == false)
        {
            return new CheckResult("Virtualization", "Disabled", "Enable VT-x / AMD-V in the BIOS", CheckStatus.Error);
        }
        return new CheckResult("Virtualization", "Unknown", "Could not read the firmware setting", CheckStatus.Warn);
    }

    /// <summary>Whether Windows reports a hypervisor running, via Win32_ComputerSystem.</summary>
    private static bool? HypervisorPresent()
    {
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem"))
            using (var computers = searcher.Get())
            {
                foreach (ManagementObject computer in computers)
                {
                    object running = computer["HypervisorPresent"];
                    // A missing HypervisorPresent value returns null (unknown), not false, so
                    // callers can tell "off" apart from "could not tell".
                    if (running == null)
                    {
                        break;
                    }
                    return Convert.ToBoolean(running);
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// What kind of hypervisor makes Windows report one running: Hyper-V proper, core isolation (memory
    /// integrity runs its VBS kernel under a hypervisor too), or the Virtual Machine Platform that
    /// WSL2 and Sandbox use.
    /// </summary>
    private static HypervisorKind Hypervisor()
    {
        // The checks run in priority order. A machine with both Hyper-V and memory integrity
        // reports HyperV, the only kind that CheckHypervisor turns into an Error.
        if (HypervisorPresent() != true)
        {
            return HypervisorKind.None;
        }
        if (OptionalFeature("Microsoft-Hyper-V-All") || OptionalFeature("Microsoft-Hyper-V-Hypervisor"))
        {
            return HypervisorKind.HyperV;
        }
        if (VirtualizationBasedSecurity())
        {
            return HypervisorKind.MemoryIntegrity;
        }
        if (OptionalFeature("VirtualMachinePlatform"))
        {
            return HypervisorKind.VirtualMachinePlatform;
        }
        return HypervisorKind.Other;
    }

    /// <summary>A Windows optional feature is "enabled" when its install state is 1.</summary>
    private static bool OptionalFeature(string name)
    {
        try
        {
            // Only the first matching row's InstallState is read. No row, a null state or a query
            // failure all give false.
            using (var searcher = new ManagementObjectSearcher("SELECT InstallState FROM Win32_OptionalFeature WHERE Name='" + name + "'"))
            using (var features = searcher.Get())
            {
                foreach (ManagementObject feature in features)
                {
                    object state = feature["InstallState"];
                    return state != null && Convert.ToInt32(state) == 1;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Core isolation: virtualization-based security is Running (2) or its services are up.</summary>
    private static bool VirtualizationBasedSecurity()
    {
        try
        {
            using (var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\Microsoft\Windows\DeviceGuard"),
                new ObjectQuery("SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard")))
            using (var guards = searcher.Get())
            {
                foreach (ManagementObject guard in guards)
                {
                    object status = guard["VirtualizationBasedSecurityStatus"];
                    // Either a VBS status of 2 or a non-empty list of running security services
                    // counts as core isolation being active.
                    if (status != null && Convert.ToInt32(status) == 2)
                    {
                        return true;
                    }
                    if (guard["SecurityServicesRunning"] is System.Array running && running.Length > 0)
                    {
                        return true;
                    }
                    // Only the first Win32_DeviceGuard instance is looked at.
                    break;
                }
            }
        }
        catch { }
        return false;
    }

    private static CheckResult CheckHypervisor()
    {
        switch (Hypervisor())
        {
            case HypervisorKind.HyperV:
                return new CheckResult("Hypervisor", "Hyper-V", "Turn off Hyper-V and Virtual Machine Platform in Windows features", CheckStatus.Error);
            case HypervisorKind.MemoryIntegrity:
                return new CheckResult("Hypervisor", "Memory integrity", "Core isolation is on - turn it off for the best speed", CheckStatus.Warn);
            case HypervisorKind.VirtualMachinePlatform:
                return new CheckResult("Hypervisor", "Virtual Machine Platform", "Used by WSL2 and Sandbox - MuMu runs slower", CheckStatus.Warn);
            case HypervisorKind.Other:
                return new CheckResult("Hypervisor", "Active", "A hypervisor is running - MuMu may be slower", CheckStatus.Warn);
            default:
                // Kind None covers both "no hypervisor" and "could not read", so HypervisorPresent
                // is queried a second time to pick "Off" (Ok) or "Unknown" (Warn).
                return HypervisorPresent() == false ? new CheckResult("Hypervisor", "Off", "No hypervisor detected", CheckStatus.Ok) : new CheckResult("Hypervisor", "Unknown", "Could not read HypervisorPresent", CheckStatus.Warn);
        }
    }

    /// <summary>What, if anything, is making Windows report a hypervisor running.</summary>
    public static string HypervisorText()
    {
        switch (Hypervisor())
        {
            case HypervisorKind.HyperV:
                return "Hyper-V feature enabled";
            case HypervisorKind.MemoryIntegrity:
                return "memory integrity (VBS) running";
            case HypervisorKind.VirtualMachinePlatform:
                return "Virtual Machine Platform (WSL2/Sandbox)";
            case HypervisorKind.Other:
                return "a hypervisor is running";
            default:
                // Unlike CheckHypervisor, this text does not tell apart a confirmed absence and an
                // unreadable value; both give "none".
                return "none";
        }
    }

    private static CheckResult CheckDisk(string root)
    {
        long free = 0;
        try
        {
            // GetFullPath resolves a relative root first, so GetPathRoot yields the drive, e.g.
            // "D:\Games\Cage" gives "D:\". Any failure leaves free at 0, so the row shows 0.0 GB
            // as a Warn.
            var info = new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(root)));
            free = info.AvailableFreeSpace;
        }
        catch
        {
            free = 0;
        }
        // Example: 32,212,254,720 bytes / 1,073,741,824 = 30.0 GB, which meets the 25 GB minimum.
        // Below that the result is only a Warn, not an Error.
        double gb = free / (1024.0 * 1024.0 * 1024.0);
        bool ok = gb >= 25;
        return new CheckResult("Free space", gb.ToString("N1", CultureInfo.InvariantCulture) + " GB", ok ? "At least 25 GB required" : "25 GB minimum - choose another folder", ok ? CheckStatus.Ok : CheckStatus.Warn);
    }

    private static CheckResult CheckFolder(string root)
    {
        // A missing folder is a Warn and skips the write test; the hint column shows the path
        // itself.
        if (!Directory.Exists(root))
        {
            return new CheckResult("Game folder", "Not found", root, CheckStatus.Warn);
        }
        bool writable = false;
        try
        {
            // The check proves writability by creating and then deleting a small file. An
            // exception from either step marks the folder as not writable.
            string test = System.IO.Path.Combine(root, ".cage-setup-write-test");
            File.WriteAllText(test, "x");
            File.Delete(test);
            writable = true;
        }
        catch
        {
            writable = false;
        }
        return new CheckResult("Game folder", writable ? "Writable" : "Not writable", root, writable ? CheckStatus.Ok : CheckStatus.Warn);
    }

    private enum HypervisorKind
    {
        None,
        HyperV,
        MemoryIntegrity,
        VirtualMachinePlatform,
        Other
    }
}
