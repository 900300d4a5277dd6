/*
 * Tests GoStreamClient against a loopback TcpListener that plays the switcher's side of one TCP
 * connection. ConnectAsync must run first in each networked test: it accepts the client and keeps
 * the server end in switcher. Tests write raw frames to switcher and read results from two queues
 * filled by the client's JsonReceived and MessageReceived events. Outgoing frames are read
 * straight off switcher and then written back, so the client decodes its own output.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using VUGoStreamController;
using Xunit;

namespace GoStreamController.Tests;

// A loopback TcpListener plays the GoStream switcher.
public sealed class GoStreamClientTests : IDisposable
{
    const string Json = "{\"id\":\"playbackSkip\",\"type\":\"float\",\"value\":[12.5,100]}";

    // EB A6 00, size 57 (JSON 55 + CRC 2), the JSON, CRC-16/MODBUS 0x9277 worked out outside the client.
    static readonly byte[] Frame = [0xEB, 0xA6, 0x00, 0x39, 0x00, .. Encoding.ASCII.GetBytes(Json), 0x77, 0x92];

    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Port 0 lets the system pick a free port, so ConnectAsync reads the real port from
    /// LocalEndpoint.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly GoStreamClient client = new();
    /// <summary>
    /// Blocking queues let a test wait with a timeout for events that may be raised from another
    /// thread.
    /// </summary>
    readonly BlockingCollection<string> jsons = new();
    readonly BlockingCollection<GoStreamMessage> messages = new();
    /// <summary>
    /// Stays null until ConnectAsync runs.
    /// </summary>
    NetworkStream switcher = null!;

    public GoStreamClientTests()
    {
        listener.Start();
        client.JsonReceived += jsons.Add;
        client.MessageReceived += messages.Add;
    }

    async Task ConnectAsync()
    {
        // Accept is started before the client connects, and its wait is capped at Timeout.
        var accept = listener.AcceptTcpClientAsync();
        Assert.True(await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        switcher = (await accept.WaitAsync(Timeout)).GetStream();
    }

    GoStreamMessage NextMessage()
    {
        Assert.True(messages.TryTake(out var msg, Timeout), "no message arrived");
        return msg!;
    }

    [Fact]
    public async Task ConnectAndReceive()
    {
        await ConnectAsync();
        await switcher.WriteAsync(Frame);

        Assert.True(jsons.TryTake(out var json, Timeout));
        Assert.Equal(Json, json);
        var msg = NextMessage();
        Assert.Equal("playbackSkip", msg.Id);
        Assert.Equal([12.5, 100], msg.AsNumberArray());

        // a value holding an object arrives whole (size 74 = JSON 72 + CRC 2, CRC 0x0759)
        const string nested = "{\"id\":\"playbackSkip\",\"type\":\"clip\",\"value\":{\"current\":12.5,\"total\":100}}";
        await switcher.WriteAsync((byte[])[0xEB, 0xA6, 0x00, 0x4A, 0x00, .. Encoding.ASCII.GetBytes(nested), 0x59, 0x07]);
        Assert.True(jsons.TryTake(out json, Timeout));
        Assert.Equal(nested, json);
        Assert.Equal(100, NextMessage().Value.GetProperty("total").GetDouble());
    }

    [Fact]
    public async Task Framing()
    {
        await ConnectAsync();

        // bytes before a header are skipped
        await switcher.WriteAsync((byte[])[0x01, 0xEB, 0x00, .. Frame]);
        Assert.Equal(12.5, NextMessage().FirstNumber());

        // a frame split over two writes is put back together
        await switcher.WriteAsync(Frame.AsMemory(0, 20));
        // Gives the client time to read the first 20 bytes; the queue must still be empty because
        // the frame is incomplete.
        await Task.Delay(100);
        Assert.Empty(messages);
        await switcher.WriteAsync(Frame.AsMemory(20));
        Assert.Equal(12.5, NextMessage().FirstNumber());

        // two frames in one write both arrive
        await switcher.WriteAsync((byte[])[.. Frame, .. Frame]);
        NextMessage();
        NextMessage();

        // a frame with a wrong CRC (its JSON says 99.5) is dropped, the good frame after it arrives
        byte[] bad = [.. Frame];
        // Changing one JSON byte after the CRC was worked out makes the CRC check fail.
        bad[5 + Json.IndexOf("12.5")] = (byte)'9';
        await switcher.WriteAsync((byte[])[.. bad, .. Frame]);
        Assert.Equal(12.5, NextMessage().FirstNumber());
        // Nothing more may arrive, so the bad frame produced no message.
        Assert.False(messages.TryTake(out _, 300));
    }

    [Fact]
    public async Task SendPutsOneFrameOnTheWire()
    {
        await ConnectAsync();
        const string clean = "{\n\"id\":\"playbackSkip\",\"type\":\"float\",\"value\":[1,2]\n}";

        // The assertions below expect the sent JSON to be trimmed, with CRLF turned into LF.
        await client.SendJsonAsync("  {\r\n\"id\":\"playbackSkip\",\"type\":\"float\",\"value\":[1,2]\r\n}\r\n");

        // 5 header bytes, the JSON, and 2 CRC bytes.
        var wire = new byte[clean.Length + 7];
        await switcher.ReadExactlyAsync(wire).AsTask().WaitAsync(Timeout);
        // The size fits in one byte here, so the high size byte is 0.
        Assert.Equal([0xEB, 0xA6, 0x00, (byte)(clean.Length + 2), 0x00], wire[..5]);
        Assert.Equal(clean, Encoding.UTF8.GetString(wire, 5, clean.Length));

        // Echoing the client's own frame back shows that its reader accepts the CRC its writer
        // produced.
        await switcher.WriteAsync(wire);
        var echoed = NextMessage();
        Assert.Equal("playbackSkip", echoed.Id);
        Assert.Equal([1, 2], echoed.AsNumberArray());
    }

    [Fact]
    public async Task ErrorPaths()
    {
        // Binding and then stopping a listener gives a port that nothing is listening on.
        var idle = new TcpListener(IPAddress.Loopback, 0);
        idle.Start();
        int closedPort = ((IPEndPoint)idle.LocalEndpoint).Port;
        idle.Stop();
        Assert.False(await new GoStreamClient().ConnectAsync("127.0.0.1", closedPort));

        // Sending before any connection must complete without throwing.
        await client.SendJsonAsync("{\"id\":\"x\",\"type\":\"y\",\"value\":1}");

        await ConnectAsync();
        await switcher.WriteAsync(Frame);
        NextMessage();
        client.Disconnect();
        // After Disconnect the write may fail, and no message may arrive.
        try { await switcher.WriteAsync(Frame); } catch (IOException) { }
        Assert.False(messages.TryTake(out _, 500));
    }

    [Fact]
    public void MessageConversions()
    {
        GoStreamMessage With(string value) =>
            new() { Id = "a", Type = "b", Value = JsonDocument.Parse(value).RootElement };

        Assert.Equal(5, With("5").AsNumber());
        Assert.Null(With("\"5\"").AsNumber());
        Assert.Equal(3, With("[3,4]").FirstNumber());
        Assert.Null(With("3").FirstNumber());
        Assert.Equal("on", With("\"on\"").AsString());
        Assert.Null(With("1").AsString());
        Assert.False(With("false").AsBool());
        // Only JSON true or false count as booleans, so 0 gives null.
        Assert.Null(With("0").AsBool());
        Assert.Equal([3, 4], With("[3,\"x\",4]").AsNumberArray());
        Assert.Empty(With("{}").AsNumberArray());
        // ToString writes Value without the spaces of the parsed text.
        Assert.Equal("Id=a, Type=b, Value=[3,4]", With("[3, 4]").ToString());
    }

    public void Dispose()
    {
        client.Dispose();
        listener.Stop();
    }
}
