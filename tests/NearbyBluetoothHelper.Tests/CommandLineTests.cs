/*
 * Each test runs the helper once in a single command-line mode, with NEARBY_BT_STUB set to the
 * stub string the test chooses, and checks its exit code and what it printed. Every run goes
 * through HelperProcess.RunAsync, which closes standard input at once, so these modes have to
 * finish without reading any command. Output is checked in one of two ways: compared as exact
 * text, which pins property order and the trailing newline, or parsed as JSON and checked field by
 * field.
 */
using System.Text.Json;

namespace BravaVia.NearbyBluetoothHelper.Tests;

public class CommandLineTests
{
    [Fact]
    public async Task ProbeReportsAReadyAdapterOnOneLine()
    {
        var (exitCode, output, _) = await HelperProcess.RunAsync("", "--probe");

        Assert.Equal(0, exitCode);
        // Exact text: one line, "ev" as the last property and a single "\n" ending.
        Assert.Equal("{\"peripheral\":true,\"central\":true,\"reason\":null,\"ev\":\"capability\"}\n", output);
    }

    /// <summary>
    /// Each row gives the stub settings, the expected peripheral and central flags, and the reason
    /// text. In the no-peripheral row central stays true, so the reason speaks only of hosting.
    /// </summary>
    [Theory]
    [InlineData("radio=Off", false, false, "Bluetooth is turned off in Windows.")]
    [InlineData("no-le", false, false, "This Bluetooth adapter does not support Bluetooth Low Energy.")]
    [InlineData("no-peripheral", false, true, "This adapter can join but cannot host a Bluetooth Nearby session.")]
    [InlineData("no-peripheral,no-central", false, false, "This adapter cannot host or join a Bluetooth Low Energy Nearby session.")]
    [InlineData("no-adapter", false, false, "This PC has no Bluetooth adapter.")]
    [InlineData("no-radio", false, false, "Windows could not query the Bluetooth radio.")]
    [InlineData("access-denied", false, false, "Windows denied access to the Bluetooth radio.")]
    public async Task ProbeGivesTheReasonARoleIsMissing(string stub, bool peripheral, bool central, string reason)
    {
        var (exitCode, output, _) = await HelperProcess.RunAsync(stub, "--probe");

        var capability = JsonDocument.Parse(output).RootElement;
        // A missing role is reported in the JSON; the probe itself still exits 0.
        Assert.Equal(0, exitCode);
        Assert.Equal(peripheral, capability.GetProperty("peripheral").GetBoolean());
        Assert.Equal(central, capability.GetProperty("central").GetBoolean());
        Assert.Equal(reason, capability.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task DiagnoseReportsOnlyThatThisIsNotWindows()
    {
        var (exitCode, output, _) = await HelperProcess.RunAsync("", "--diagnose");

        var diagnostics = JsonDocument.Parse(output).RootElement;
        Assert.Equal(0, exitCode);
        Assert.Equal("diagnostics", diagnostics.GetProperty("ev").GetString());
        // Assert.Equal on sequences checks count and order, so exactly one problem is allowed.
        Assert.Equal(["not-windows"], diagnostics.GetProperty("problems").EnumerateArray().Select(p => p.GetString()));
        Assert.False(diagnostics.GetProperty("canHost").GetBoolean());
        Assert.False(diagnostics.GetProperty("canJoin").GetBoolean());
    }

    /// <summary>
    /// In the radio=Off row, Radio.SetStateAsync can change the state, so the fix succeeds with
    /// exit 0. In the radio=Disabled row it returns DeniedBySystem, which goes with exit 1, ok
    /// false and the message. Every failing row pairs exit 1 with a message.
    /// </summary>
    [Theory]
    [InlineData("radio=Off", "turn-on-bluetooth", 0, true, null)]
    [InlineData("radio=Disabled", "turn-on-bluetooth", 1, false, "A hardware switch or system policy is holding Bluetooth off.")]
    [InlineData("no-adapter", "turn-on-bluetooth", 1, false, "This PC has no Bluetooth adapter to turn on.")]
    [InlineData("", "open-bluetooth-settings", 0, true, null)]
    [InlineData("", "open-device-manager", 0, true, null)]
    [InlineData("", "restart-bluetooth", 1, false, "That repair is not available.")]
    public async Task FixRepairsWhatItCanAndSaysWhyNot(string stub, string action, int expectedExit, bool ok, string? message)
    {
        var (exitCode, output, _) = await HelperProcess.RunAsync(stub, "--fix", action);

        var result = JsonDocument.Parse(output).RootElement;
        Assert.Equal(expectedExit, exitCode);
        Assert.Equal("fix", result.GetProperty("ev").GetString());
        Assert.Equal(ok, result.GetProperty("ok").GetBoolean());
        Assert.Equal(message, result.GetProperty("message").GetString());
    }

    [Fact]
    public async Task FixOpensSettingsThroughTheShellWithoutTouchingStandardOutput()
    {
        // Standard output must hold only the fix line, while the ms-settings:windowsupdate URI has
        // to show up on standard error.
        var (_, output, error) = await HelperProcess.RunAsync("", "--fix", "open-windows-update");

        Assert.Equal("{\"ok\":true,\"message\":null,\"ev\":\"fix\"}\n", output);
        Assert.Contains("ms-settings:windowsupdate", error);
    }

    [Theory]
    [InlineData("--check", "1. [not-windows]")]
    [InlineData("--fix", "No automatic fixes available")]
    public async Task DoctorReportsTheStepsAndTheVerdict(string flag, string expected)
    {
        // Both doctor flags end NOT READY with exit 1 here, since the Windows version check says
        // NO; only the expected step text differs.
        var (exitCode, output, _) = await HelperProcess.RunAsync("", "--doctor", flag);

        Assert.Equal(1, exitCode);
        Assert.Contains("Win10.19041+: NO", output);
        Assert.Contains(expected, output);
        Assert.Contains("[helper-missing]", output);
        Assert.Contains("Result: NOT READY", output);
    }

    [Fact]
    public async Task AnyOtherCommandLineIsRefused()
    {
        // A second argument after --probe makes the whole line invalid: exit 2 and an error event
        // instead of a capability line.
        var (exitCode, output, _) = await HelperProcess.RunAsync("", "--probe", "--now");

        Assert.Equal(2, exitCode);
        Assert.Equal("{\"message\":\"The Bluetooth helper command line is invalid.\",\"ev\":\"error\"}\n", output);
    }
}
