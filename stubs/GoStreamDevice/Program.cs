// Stand-in for the GoStream switcher, for trying the program without the device.
// Listens on 127.0.0.1 (port 19010 unless one is given) and sends each client, once a second,
// a playbackSkip frame with [current, total] of a clip (30 s long unless a length is given).
// Prints each client that connects or leaves, and the JSON of each frame a client sends, one line each.
// Frame: EB A6 00, size (JSON length + 2, little-endian), JSON, CRC-16/MODBUS (little-endian).
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 19010;
int clipSeconds = args.Length > 1 ? int.Parse(args[1]) : 30;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"GoStream stand-in listening on 127.0.0.1:{port}, clip {clipSeconds} s");

while (true)
    _ = ServeAsync(await listener.AcceptTcpClientAsync());

async Task ServeAsync(TcpClient client)
{
    var remote = client.Client.RemoteEndPoint;
    Console.WriteLine($"Client connected: {remote}");
    using var left = new CancellationTokenSource();
    var stream = client.GetStream();
    var playing = PlayAsync(stream, left.Token);
    try { await ReadFramesAsync(stream); } catch (IOException) { }
    left.Cancel();
    try { await playing; } catch (Exception) { }
    client.Dispose();
    Console.WriteLine($"Client left: {remote}");
}

async Task PlayAsync(NetworkStream stream, CancellationToken token)
{
    for (int current = 0; ; current = current < clipSeconds ? current + 1 : 0)
    {
        string json = $"{{\"id\":\"playbackSkip\",\"type\":\"clip\",\"value\":[{current},{clipSeconds}]}}";
        await stream.WriteAsync(Pack(Encoding.UTF8.GetBytes(json)), token);
        await Task.Delay(1000, token);
    }
}

static async Task ReadFramesAsync(NetworkStream stream)
{
    var pending = new List<byte>();
    var buffer = new byte[1024];
    int read;
    while ((read = await stream.ReadAsync(buffer)) > 0)
    {
        pending.AddRange(buffer.Take(read));
        for (; ; )
        {
            while (pending.Count >= 2 && (pending[0] != 0xEB || pending[1] != 0xA6))
                pending.RemoveAt(0);
            if (pending.Count < 5)
                break;
            int frameLength = 5 + (pending[3] | pending[4] << 8);
            if (pending.Count < frameLength)
                break;

            byte[] frame = pending.GetRange(0, frameLength).ToArray();
            pending.RemoveRange(0, frame.Length);
            if (frame.Length >= 7 && Crc(frame.AsSpan(..^2)) == (frame[^2] | frame[^1] << 8))
                Console.WriteLine(Encoding.UTF8.GetString(frame, 5, frame.Length - 7).ReplaceLineEndings(" "));
        }
    }
}

static byte[] Pack(byte[] json)
{
    int size = json.Length + 2;
    byte[] frame = [0xEB, 0xA6, 0x00, (byte)size, (byte)(size >> 8), .. json, 0, 0];
    int crc = Crc(frame.AsSpan(..^2));
    frame[^2] = (byte)crc;
    frame[^1] = (byte)(crc >> 8);
    return frame;
}

// CRC-16/MODBUS: reflected polynomial 0xA001, start 0xFFFF
static int Crc(ReadOnlySpan<byte> bytes)
{
    int crc = 0xFFFF;
    foreach (byte b in bytes)
    {
        crc ^= b;
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
}
