/*
 * Builds a diagnostics report about this PC's Bluetooth setup and runs the repair actions offered
 * alongside it. CollectAsync checks the OS version and then queries the default adapter and its
 * radio, turning each shortfall into a Problem code. Finish then derives CanJoin and CanHost from
 * the gathered facts. SuggestedFix maps each Problem code to a Fix action string. ApplyFixAsync
 * accepts only the action strings that Fix.IsKnown recognises, then either changes the radio state
 * or opens a Settings page or Device Manager through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace BravaVia.NearbyBluetoothHelper;

// Everything on the machine that would make a Bluetooth Nearby session fail, plus the handful of
// repairs a person can take from the diagnostics sheet.
[SupportedOSPlatform("windows10.0.19041")]
internal static class BluetoothDiagnostics
{
    /// <summary>
    /// These targets are launched through the shell by OpenUri and OpenShell, so the ms-settings
    /// scheme is resolved by Windows rather than run as a file.
    /// </summary>
    internal const string SettingsBluetoothUri = "ms-settings:bluetooth";
    internal const string SettingsUpdateUri = "ms-settings:windowsupdate";
    internal const string SettingsTroubleshootUri = "ms-settings:troubleshoot";
    internal const string DeviceManagerCommand = "devmgmt.msc";

    // Repair actions, kept apart from the problem strings: a problem is a fact about the machine,
    // a fix is something the user may or may not be offered.
    internal static class Fix
    {
        /// <summary>
        /// Fix values are plain strings, compared by ordinal equality in both IsKnown and the
        /// ApplyFixAsync switch, so an action added here must be added to both.
        /// </summary>
        internal const string TurnOnBluetooth = "turn-on-bluetooth";
        internal const string OpenBluetoothSettings = "open-bluetooth-settings";
        internal const string OpenDeviceManager = "open-device-manager";
        internal const string OpenWindowsUpdate = "open-windows-update";
        internal const string OpenTroubleshooter = "open-troubleshooter";

        /// <summary>
        /// This is a whitelist: a null or unrecognised value returns false, and ApplyFixAsync then
        /// rejects it before any process is started.
        /// </summary>
        internal static bool IsKnown(string? value)
        {
            return value == TurnOnBluetooth
                || value == OpenBluetoothSettings
                || value == OpenDeviceManager
                || value == OpenWindowsUpdate
                || value == OpenTroubleshooter;
        }
    }

    /// <summary>
    /// Several problems share Device Manager as their fix. NotWindows and any unrecognised code
    /// fall to the default arm and get no suggestion (null).
    /// </summary>
    internal static string? SuggestedFix(string problem) => problem switch
    {
        Problem.OsVersion => Fix.OpenWindowsUpdate,
        Problem.NoAdapter => Fix.OpenDeviceManager,
        Problem.NoRadio => Fix.OpenDeviceManager,
        Problem.RadioOff => Fix.TurnOnBluetooth,
        Problem.RadioDisabled => Fix.OpenBluetoothSettings,
        Problem.RadioUnknown => Fix.OpenTroubleshooter,
        Problem.NoBle => Fix.OpenDeviceManager,
        Problem.NoRoles => Fix.OpenDeviceManager,
        Problem.NoPeripheral => Fix.OpenDeviceManager,
        Problem.NoCentral => Fix.OpenDeviceManager,
        Problem.AccessDenied => Fix.OpenBluetoothSettings,
        Problem.ProbeFailed => Fix.OpenTroubleshooter,
        _ => null,
    };

    /// <summary>
    /// These are the codes collected into the Problems array. Every code except NotWindows has an
    /// entry in SuggestedFix.
    /// </summary>
    internal static class Problem
    {
        internal const string NotWindows = "not-windows";
        internal const string OsVersion = "os-version";
        internal const string NoAdapter = "no-adapter";
        internal const string NoRadio = "no-radio";
        internal const string RadioOff = "radio-off";
        internal const string RadioDisabled = "radio-disabled";
        internal const string RadioUnknown = "radio-unknown";
        internal const string NoBle = "no-ble";
        internal const string NoRoles = "no-roles";
        internal const string NoPeripheral = "no-peripheral";
        internal const string NoCentral = "no-central";
        internal const string AccessDenied = "access-denied";
        internal const string ProbeFailed = "probe-failed";
    }

    internal static async Task<DiagnosticsMessage> CollectAsync()
    {
        var problems = new List<string>();

        // This is computed before the Windows check; on a non-Windows OS it is false anyway, and
        // the early return below reports OsOk as false explicitly.
        bool osOk = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0);
        string os = Truncate(RuntimeInformation.OSDescription, 120);
        string arch = RuntimeInformation.ProcessArchitecture.ToString();

        // A non-Windows OS returns early with NotWindows as its only problem, so OsVersion is not
        // listed even though osOk is false.
        if (!OperatingSystem.IsWindows())
        {
            return new DiagnosticsMessage(
                Os: os,
                Arch: arch,
                OsOk: false,
                Adapter: false,
                Radio: null,
                RadioName: null,
                Ble: false,
                Peripheral: false,
                Central: false,
                Problems: new[] { Problem.NotWindows },
                Detail: null,
                CanHost: false,
                CanJoin: false,
                Event: "diagnostics");
        }

        // An old OS is recorded but probing continues, so the report can list every problem at
        // once; Finish still blocks CanJoin through osOk.
        if (!osOk) problems.Add(Problem.OsVersion);

        bool hasAdapter = false;
        bool ble = false;
        bool peripheral = false;
        bool central = false;
        string? radio = null;
        string? radioName = null;
        string? detail = null;

        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            // Without an adapter the report carries at most OsVersion and NoAdapter, and every
            // radio and role field keeps its empty default.
            if (adapter == null)
            {
                problems.Add(Problem.NoAdapter);
                return Finish(os, arch, osOk, false, null, null, false, false, false, problems, null);
            }

            hasAdapter = true;
            // The capability flags are read before the radio query, so they still reach Finish if
            // GetRadioAsync throws.
            ble = adapter.IsLowEnergySupported;
            peripheral = adapter.IsPeripheralRoleSupported;
            central = adapter.IsCentralRoleSupported;

            var currentRadio = await adapter.GetRadioAsync();
            if (currentRadio == null)
            {
                problems.Add(Problem.NoRadio);
            }
            else
            {
                // Finish decides radioOn by comparing this text with "On", so the enum's name here
                // is what gates CanJoin.
                radio = currentRadio.State.ToString();
                // A null radio name becomes an empty string and is capped at 80 characters.
                radioName = Truncate(currentRadio.Name ?? "", 80);

                // RadioState.On has no case and adds no problem; each of the other three states
                // adds its own code.
                switch (currentRadio.State)
                {
                    case RadioState.Off:
                        problems.Add(Problem.RadioOff);
                        break;
                    case RadioState.Disabled:
                        problems.Add(Problem.RadioDisabled);
                        break;
                    case RadioState.Unknown:
                        problems.Add(Problem.RadioUnknown);
                        break;
                }
            }

            // The else-if chain records at most one capability problem. For example, an adapter
            // without Low Energy gets NoBle only, even if both role flags are false. A radio
            // problem can still appear alongside it.
            if (!ble)
            {
                problems.Add(Problem.NoBle);
            }
            else if (!peripheral && !central)
            {
                problems.Add(Problem.NoRoles);
            }
            else if (!peripheral)
            {
                problems.Add(Problem.NoPeripheral);
            }
            else if (!central)
            {
                problems.Add(Problem.NoCentral);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // AccessDenied leaves detail null, unlike ProbeFailed, which keeps the exception
            // message.
            problems.Add(Problem.AccessDenied);
        }
        catch (Exception ex)
        {
            problems.Add(Problem.ProbeFailed);
            // A 200-character message is cut to its first 160 characters plus an ellipsis.
            detail = Truncate(ex.Message, 160);
        }

        // Values gathered before an exception, such as role flags read ahead of a failing radio
        // query, are kept in the report.
        return Finish(os, arch, osOk, hasAdapter, radio, radioName, ble, peripheral, central, problems, detail);
    }

    private static DiagnosticsMessage Finish(
        string os,
        string arch,
        bool osOk,
        bool hasAdapter,
        string? radio,
        string? radioName,
        bool ble,
        bool peripheral,
        bool central,
        List<string> problems,
        string? detail)
    {
        // When no radio was read (no radio, or an exception before it), radio is null, so radioOn
        // is false.
        bool radioOn = radio == "On";
        // Joining needs the OS, an adapter, Low Energy, a radio that is on and the central role.
        bool canJoin = osOk && hasAdapter && ble && radioOn && central;
        // Hosting needs everything joining needs plus the peripheral role. For example, peripheral
        // true with central false gives CanHost false.
        bool canHost = canJoin && peripheral;
        return new DiagnosticsMessage(
            Os: os,
            Arch: arch,
            OsOk: osOk,
            Adapter: hasAdapter,
            Radio: radio,
            RadioName: radioName,
            Ble: ble,
            Peripheral: peripheral,
            Central: central,
            Problems: problems.ToArray(),
            Detail: detail,
            CanHost: canHost,
            CanJoin: canJoin,
            Event: "diagnostics");
    }

    internal static async Task<FixResultMessage> ApplyFixAsync(string action)
    {
        // An unknown action is rejected here, before the switch can start any process.
        if (!Fix.IsKnown(action))
        {
            return new FixResultMessage(false, "That repair is not available.", "fix");
        }

        try
        {
            switch (action)
            {
                case Fix.TurnOnBluetooth:
                    return await TurnOnBluetoothAsync();
                case Fix.OpenBluetoothSettings:
                    OpenUri(SettingsBluetoothUri);
                    return new FixResultMessage(true, null, "fix");
                case Fix.OpenWindowsUpdate:
                    OpenUri(SettingsUpdateUri);
                    return new FixResultMessage(true, null, "fix");
                case Fix.OpenTroubleshooter:
                    OpenUri(SettingsTroubleshootUri);
                    return new FixResultMessage(true, null, "fix");
                case Fix.OpenDeviceManager:
                    OpenShell(DeviceManagerCommand);
                    return new FixResultMessage(true, null, "fix");
                default:
                    return new FixResultMessage(false, "That repair is not available.", "fix");
            }
        }
        catch (Exception ex)
        {
            // Failures from the radio calls or a process launch come back as a failed result
            // carrying the truncated exception message.
            return new FixResultMessage(false, Truncate(ex.Message, 160), "fix");
        }
    }

    /// <summary>
    /// The adapter and radio are looked up again rather than reused from CollectAsync, so the
    /// current radio state is acted on.
    /// </summary>
    private static async Task<FixResultMessage> TurnOnBluetoothAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null)
        {
            return new FixResultMessage(false, "This PC has no Bluetooth adapter to turn on.", "fix");
        }

        var radio = await adapter.GetRadioAsync();
        if (radio == null)
        {
            return new FixResultMessage(false, "Windows could not reach the Bluetooth radio.", "fix");
        }

        // A radio that is already on counts as success without requesting radio access.
        if (radio.State == RadioState.On)
        {
            return new FixResultMessage(true, null, "fix");
        }

        // Access is requested before SetStateAsync. Both calls return RadioAccessStatus, so
        // FixResultFor maps either outcome.
        var access = await Radio.RequestAccessAsync();
        if (access != RadioAccessStatus.Allowed)
        {
            return FixResultFor(access);
        }

        var result = await radio.SetStateAsync(RadioState.On);
        return FixResultFor(result);
    }

    /// <summary>
    /// Only Allowed counts as success. Any status other than the two denials gets the generic
    /// failure text.
    /// </summary>
    private static FixResultMessage FixResultFor(RadioAccessStatus status)
    {
        return status switch
        {
            RadioAccessStatus.Allowed =>
                new FixResultMessage(true, null, "fix"),
            RadioAccessStatus.DeniedByUser =>
                new FixResultMessage(false, "Windows denied the request to turn Bluetooth on. Turn it on in Bluetooth settings instead.", "fix"),
            RadioAccessStatus.DeniedBySystem =>
                new FixResultMessage(false, "A hardware switch or system policy is holding Bluetooth off.", "fix"),
            _ =>
                new FixResultMessage(false, "Windows could not turn Bluetooth on.", "fix"),
        };
    }

    private static void OpenUri(string uri)
    {
        // UseShellExecute is required for a URI so the shell opens it with its registered handler.
        Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
    }

    private static void OpenShell(string fileName)
    {
        // The shell resolves devmgmt.msc to its registered console handler instead of running it
        // as an executable.
        Process.Start(new ProcessStartInfo { FileName = fileName, UseShellExecute = true });
    }

    /// <summary>
    /// The value must be non-null. A string of exactly max characters is returned unchanged; a
    /// longer one becomes max characters plus "…", so the result can be one character longer than
    /// max.
    /// </summary>
    internal static string Truncate(string value, int max)
    {
        return value.Length > max ? value.Substring(0, max) + "…" : value;
    }
}
