using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravaVia.NearbyBluetoothHelper;

/// <summary>
/// The pipe mode: reads the app's commands from standard input, runs one role, and reports every
/// role event on standard output.
/// </summary>
internal sealed class HelperRuntime : IAsyncDisposable
{
    private sealed record PipeCommand(
        [property: JsonPropertyName("cmd")] string? Cmd,
        [property: JsonPropertyName("service")] string? Service,
        [property: JsonPropertyName("data")] string? Data);

    private readonly Stream input;
    private readonly Stream output;
    private readonly SemaphoreSlim outputGate;
    private readonly BluetoothRoleEvents events;
    private readonly BoundedPayloadQueue outbound = new();
    private IBluetoothRole? role;

    internal HelperRuntime(Stream input, Stream output, SemaphoreSlim outputGate)
    {
        this.input = input;
        this.output = output;
        this.outputGate = outputGate;
        events = new BluetoothRoleEvents(
            ReadyAsync: () => WriteAsync(new ReadyMessage()),
            PeerAsync: () => WriteAsync(new PeerMessage()),
            PeerLostAsync: () => WriteAsync(new PeerLostMessage()),
            DataAsync: data => WriteAsync(new DataMessage(Convert.ToBase64String(data.Span))),
            FatalAsync: message => WriteAsync(new ErrorMessage(message)),
            StageAsync: stage => WriteAsync(new StageMessage(stage)),
            ScanAsync: (seen, matched) => WriteAsync(new ScanMessage(seen, matched)));
    }

    internal async Task RunAsync()
    {
        var sending = SendQueuedAsync();
        using var reader = new StreamReader(input, new UTF8Encoding(false));
        // The app ends the helper by closing its input; an invalid line is reported and skipped.
        while (await reader.ReadLineAsync() is { } line)
        {
            await HandleCommandAsync(line);
        }
        // Payloads already queued are still sent before the role is disposed.
        outbound.Complete();
        await sending;
    }

    private async Task HandleCommandAsync(string line)
    {
        PipeCommand? command;
        try
        {
            command = JsonSerializer.Deserialize<PipeCommand>(line);
        }
        catch (JsonException)
        {
            command = null;
        }
        switch (command?.Cmd)
        {
            case null:
                await WriteErrorAsync("The Bluetooth helper received a line that is not a JSON command.");
                break;
            case "host":
            case "join":
                await StartRoleAsync(command.Cmd, command.Service);
                break;
            case "send":
                await QueueSendAsync(command.Data);
                break;
            default:
                await WriteErrorAsync("The Bluetooth helper does not know that command.");
                break;
        }
    }

    private async Task StartRoleAsync(string cmd, string? service)
    {
        // One helper carries one session, so a role is started at most once.
        if (role is not null)
        {
            await WriteErrorAsync("The Bluetooth helper is already hosting or joining a session.");
            return;
        }
        if (!Guid.TryParse(service, out var serviceUuid))
        {
            await WriteErrorAsync("The Bluetooth Nearby service ID is not a valid UUID.");
            return;
        }
        IBluetoothRole created = cmd == "host" ? new GattHostRole(events) : new GattGuestRole(events);
        try
        {
            await created.StartAsync(serviceUuid, CancellationToken.None);
            role = created;
        }
        catch (Exception ex)
        {
            // A role that could not start is released; the app may host or join again.
            await created.DisposeAsync();
            await WriteErrorAsync(ex.Message);
        }
    }

    private async Task QueueSendAsync(string? data)
    {
        if (role is null)
        {
            await WriteErrorAsync("The Bluetooth helper must host or join before it can send.");
            return;
        }
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(data ?? "");
        }
        catch (FormatException)
        {
            await WriteErrorAsync("The Bluetooth data to send is not valid base64.");
            return;
        }
        try
        {
            // Waiting here for room in the queue stops reading input, which holds the app back.
            await outbound.EnqueueAsync(payload, CancellationToken.None);
        }
        catch (InvalidOperationException ex)
        {
            await WriteErrorAsync(ex.Message);
        }
    }

    private async Task SendQueuedAsync()
    {
        // One loop sends every payload in queue order; a failed send is reported and the next
        // one is still tried.
        await foreach (var payload in outbound.ReadAllAsync(CancellationToken.None))
        {
            try
            {
                await role!.SendAsync(payload, CancellationToken.None);
            }
            catch (Exception ex)
            {
                await WriteErrorAsync(ex.Message);
            }
        }
    }

    private Task WriteErrorAsync(string message) => WriteAsync(new ErrorMessage(message));

    private Task WriteAsync<T>(T message) =>
        PipeProtocol.WriteControlAsync(output, outputGate, message, CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        outbound.Complete();
        if (role is not null)
        {
            await role.DisposeAsync();
        }
    }
}
