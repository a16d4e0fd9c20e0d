/*
 * Drives the helper's pipe mode: JSON commands go in one per line on standard input, and JSON
 * messages come back one per line, each tagged by "ev". ConnectAsync starts a host and a joiner
 * sharing one air folder and one fresh service UUID, then waits until both have printed "peer".
 * The tests then move data both ways, end one side and check what the other reports, or feed bad
 * commands and read the errors in order. Closing a helper's input is how each test ends it, and
 * every such helper is expected to exit 0.
 */
using System.Text.Json;

namespace BravaVia.NearbyBluetoothHelper.Tests;

public class PipeModeTests
{
    [Fact]
    public async Task TwoHelpersCarryOneSessionBothWays()
    {
        // The using declarations come right after ConnectAsync returns, so both helpers are killed
        // if a later assertion fails.
        var (host, joiner) = await ConnectAsync();
        using var _ = host;
        using var __ = joiner;

        // Each side's bytes arrive whole, in pieces of the default link's write size (247 - 3).
        var toHost = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        joiner.Send($"{{\"cmd\":\"send\",\"data\":\"{Convert.ToBase64String(toHost)}\"}}");
        // 1000 bytes in pieces of 244 make 4 × 244 = 976, leaving a last piece of 24.
        Assert.Equal([244, 244, 244, 244, 24], (await ReceiveAsync(host, toHost.Length)).Select(piece => piece.Length));
        var toJoiner = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        host.Send($"{{\"cmd\":\"send\",\"data\":\"{Convert.ToBase64String(toJoiner)}\"}}");
        // In this direction only the joined bytes are compared, not the piece sizes.
        Assert.Equal(toJoiner, (await ReceiveAsync(joiner, toJoiner.Length)).SelectMany(piece => piece));

        // The joiner exits first; UntilAsync skips any other host messages until peer-lost
        // arrives.
        joiner.CloseInput();
        Assert.Equal(0, await joiner.ExitAsync());
        await host.UntilAsync("peer-lost");
        host.CloseInput();
        Assert.Equal(0, await host.ExitAsync());
    }

    [Fact]
    public async Task TheJoinerHearsWhenTheHostIsGone()
    {
        var (host, joiner) = await ConnectAsync();
        using var _ = host;
        using var __ = joiner;

        // Here the order is reversed: the host exits, then the joiner must report peer-lost and
        // fail a later send with BluetoothErrorText.Sending.
        host.CloseInput();
        Assert.Equal(0, await host.ExitAsync());
        await joiner.UntilAsync("peer-lost");
        joiner.Send("{\"cmd\":\"send\",\"data\":\"AAEC\"}");
        Assert.Equal(BluetoothErrorText.Sending, Message(await joiner.NextAsync()));
    }

    [Theory]
    [InlineData("host", "Windows could not start Bluetooth Nearby advertising.")]
    [InlineData("join", "Windows could not start scanning for the Bluetooth Nearby device.")]
    public async Task ARoleThatCannotStartIsReportedAndTheHelperGoesOn(string cmd, string message)
    {
        // Under radio=Off both roles fail to start, yet the helper keeps reading, and its next
        // answer says no role is active.
        using var helper = HelperProcess.Start("radio=Off", HelperProcess.NewAir());

        helper.Send($"{{\"cmd\":\"{cmd}\",\"service\":\"{Guid.NewGuid()}\"}}");
        Assert.Equal(message, Message(await helper.NextAsync()));
        helper.Send("{\"cmd\":\"send\",\"data\":\"AAEC\"}");
        Assert.Equal("The Bluetooth helper must host or join before it can send.", Message(await helper.NextAsync()));
        helper.CloseInput();
        Assert.Equal(0, await helper.ExitAsync());
    }

    [Fact]
    public async Task InvalidCommandsAreReportedOneByOne()
    {
        // All seven lines are queued and input is closed before anything is read. The answers must
        // come back in the same order, one per command.
        using var helper = HelperProcess.Start("", HelperProcess.NewAir());

        helper.Send("send AAEC");
        helper.Send("{\"cmd\":\"listen\"}");
        helper.Send("{\"cmd\":\"join\",\"service\":\"nearby\"}");
        helper.Send($"{{\"cmd\":\"join\",\"service\":\"{Guid.NewGuid()}\"}}");
        helper.Send($"{{\"cmd\":\"host\",\"service\":\"{Guid.NewGuid()}\"}}");
        helper.Send("{\"cmd\":\"send\",\"data\":\"not base64!\"}");
        helper.Send("{\"cmd\":\"send\",\"data\":\"AAEC\"}");
        helper.CloseInput();

        Assert.Equal("The Bluetooth helper received a line that is not a JSON command.", Message(await helper.NextAsync()));
        Assert.Equal("The Bluetooth helper does not know that command.", Message(await helper.NextAsync()));
        Assert.Equal("The Bluetooth Nearby service ID is not a valid UUID.", Message(await helper.NextAsync()));
        // Only the join with a valid UUID succeeds, so its answer is ready; the host line after it
        // is refused.
        Assert.Equal("ready", (await helper.NextAsync()).GetProperty("ev").GetString());
        Assert.Equal("The Bluetooth helper is already hosting or joining a session.", Message(await helper.NextAsync()));
        Assert.Equal("The Bluetooth data to send is not valid base64.", Message(await helper.NextAsync()));
        // A joiner with no peer yet cannot send; the queued payload fails before the helper ends.
        Assert.Equal("The Bluetooth peer is gone.", Message(await helper.NextAsync()));
        Assert.Equal(0, await helper.ExitAsync());
    }

    /// <summary>
    /// A host and a joiner with one fresh service UUID, each having printed its peer.
    /// </summary>
    private static async Task<(HelperProcess Host, HelperProcess Joiner)> ConnectAsync()
    {
        // A new air folder and a new UUID for each pair mean nothing is shared with any other
        // pair.
        var air = HelperProcess.NewAir();
        var service = Guid.NewGuid();
        var host = HelperProcess.Start("", air);
        var joiner = HelperProcess.Start("", air);
        host.Send($"{{\"cmd\":\"host\",\"service\":\"{service}\"}}");
        // The host's first message must be ready, with nothing before it.
        Assert.Equal(["ready"], Events(await host.UntilAsync("ready")));
        joiner.Send($"{{\"cmd\":\"join\",\"service\":\"{service}\"}}");
        var joined = await joiner.UntilAsync("peer");
        // Between the joiner's ready and peer, exactly one stage message is allowed, and it must
        // say connecting.
        Assert.Equal(["ready", "stage", "peer"], Events(joined));
        Assert.Equal("connecting", joined[1].GetProperty("stage").GetString());
        // Waiting for the host's peer as well means both sides are linked before any test sends
        // data.
        await host.UntilAsync("peer");
        return (host, joiner);
    }

    private static string[] Events(List<JsonElement> messages) =>
        messages.Select(message => message.GetProperty("ev").GetString()!).ToArray();

    private static string? Message(JsonElement error)
    {
        // Fails the test unless the message is an error event, then returns its text.
        Assert.Equal("error", error.GetProperty("ev").GetString());
        return error.GetProperty("message").GetString();
    }

    private static async Task<List<byte[]>> ReceiveAsync(HelperProcess helper, int total)
    {
        var pieces = new List<byte[]>();
        // The loop stops once the count reaches total; a piece that runs past it is kept whole.
        while (pieces.Sum(piece => piece.Length) < total)
        {
            // Other events before each data message are skipped; only the last one, the data
            // message, is decoded.
            var data = await helper.UntilAsync("data");
            pieces.Add(Convert.FromBase64String(data[^1].GetProperty("data").GetString()!));
        }
        return pieces;
    }
}
