/*
 * Launches the built helper DLL through dotnet with all three streams piped. Each launch sets
 * NEARBY_BT_STUB, sets NEARBY_BT_AIR and puts the stubs folder ahead of the existing PATH.
 * RunAsync serves one-shot modes; Start with Send, NextAsync and UntilAsync serves line-by-line
 * pipe exchanges. Each line read and each wait for exit is bounded by Patience, so a helper that
 * hangs fails the test instead of stalling it.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BravaVia.NearbyBluetoothHelper.Tests;

/// <summary>
/// Starts the built helper as the app does: its own process, standard input and output piped,
/// with stubs/ first on PATH and the stand-in adapter set by NEARBY_BT_STUB.
/// </summary>
internal sealed class HelperProcess : IDisposable
{
    /// <summary>
    /// WaitAsync throws a TimeoutException once this runs out.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    private readonly Process process;

    private HelperProcess(Process process) => this.process = process;

    internal static HelperProcess Start(string stub, string air, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "nearby-bluetooth-helper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // RunAsync passes the temp folder here; ConnectAsync in PipeModeTests passes one folder
        // from NewAir to both host and joiner.
        start.Environment["NEARBY_BT_STUB"] = stub;
        start.Environment["NEARBY_BT_AIR"] = air;
        // With the stubs folder first, any program the helper looks up on PATH is found there
        // before the system's copy.
        start.Environment["PATH"] = StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return new HelperProcess(Process.Start(start)!);
    }

    /// <summary>
    /// A one-shot run: its exit code, standard output and standard error.
    /// </summary>
    internal static async Task<(int ExitCode, string Output, string Error)> RunAsync(string stub, params string[] args)
    {
        using var helper = Start(stub, Path.GetTempPath(), args);
        // Closing input at once gives end-of-file to any read, so a one-shot mode cannot wait on a
        // command.
        helper.process.StandardInput.Close();
        // Both streams are drained while the helper runs; reading them only after exit could
        // deadlock if the helper filled a pipe.
        var output = helper.process.StandardOutput.ReadToEndAsync();
        var error = helper.process.StandardError.ReadToEndAsync();
        var exitCode = await helper.ExitAsync();
        return (exitCode, await output, await error);
    }

    internal static string NewAir()
    {
        var air = Path.Combine(Path.GetTempPath(), "nearby-bt-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(air);
        return air;
    }

    internal void Send(string line) => process.StandardInput.WriteLine(line);

    internal void CloseInput() => process.StandardInput.Close();

    internal async Task<JsonElement> NextAsync()
    {
        // A null line means the helper's output stream ended.
        var line = await process.StandardOutput.ReadLineAsync().WaitAsync(Patience)
            ?? throw new InvalidOperationException("The helper closed its output.");
        return JsonDocument.Parse(line).RootElement;
    }

    /// <summary>
    /// Reads messages until one with this "ev"; the messages before it are returned with it.
    /// </summary>
    internal async Task<List<JsonElement>> UntilAsync(string ev)
    {
        var seen = new List<JsonElement>();
        // At least one message is read, and the matching one ends the list as seen[^1]. If output
        // closes first, NextAsync throws.
        do seen.Add(await NextAsync());
        while (seen[^1].GetProperty("ev").GetString() != ev);
        return seen;
    }

    internal async Task<int> ExitAsync()
    {
        await process.WaitForExitAsync().WaitAsync(Patience);
        return process.ExitCode;
    }

    private static string StubsFolder()
    {
        // Walks up from the test's build folder to the first ancestor holding "stubs"; past the
        // root, Parent is null and this throws.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "stubs");
    }

    public void Dispose()
    {
        // Kills a helper still running so it cannot outlive a failed test.
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
